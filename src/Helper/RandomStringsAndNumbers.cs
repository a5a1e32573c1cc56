using System;
using System.Text;

namespace Valrovio.Framework.Helper
{
    public class RandomStringsAndNumbers
    {
        /// <summary>
        /// A fresh Random seeded from the clock on each call gives the same value for calls made
        /// within the same tick. The upper bound is exclusive: (1, 10) yields 1 to 9.
        /// </summary>
        private static int GenerateRandomInteger(int intMin, int intMax)
        {
            System.Random rand = new System.Random();
            return rand.Next(intMin, intMax);
        }

        /// <summary>
        /// Produces uppercase A to Z, as many letters as the length asks.
        /// </summary>
        private static string GenerateRandomString(int intLenghtOfString)
        {
           StringBuilder sb = new StringBuilder();
           System.Random rand = new System.Random();
           for (int i = 0; i < intLenghtOfString; i++)
           {
               // NextDouble is below 1, so the floor is 0 to 25 and adding 65 stays within 'A' to
               // 'Z'.
               char c = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * rand.NextDouble())) + 65);  // valid only for capital letters  
               sb.Append(c);
           }
                        
            return sb.ToString();
        }
    }
}
