/*
 * Sends an installation report to a web address: each overload appends the operating system
 * version, uptime in minutes, primary monitor size, an assembly version and the current culture to
 * the caller's collection, then posts the whole collection as form fields. The overloads differ
 * only in where the assembly version comes from.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace Valrovio.Framework.Installation
{
  public class ReportInstallation
  {
    public static void ReportWeb(NameValueCollection nv, string ReportingURI)
    {
      nv.Add("OS", Environment.OSVersion.Version.ToString());
      nv.Add("OSFriendly", Environment.OSVersion.VersionString);
      // Masking with Int32.MaxValue clears the sign bit, so a wrapped tick count stays
      // non-negative; dividing by 60000 milliseconds gives whole minutes, e.g. 7,200,000 ticks
      // give 120.
      nv.Add("MinutesSystemStart", ((Environment.TickCount & Int32.MaxValue) / 60000).ToString());
      nv.Add("PrimaryMonitorSize", System.Windows.Forms.SystemInformation.PrimaryMonitorSize.ToString());
      nv.Add("AssemblyVersion", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
      nv.Add("Language", System.Threading.Thread.CurrentThread.CurrentCulture.ToString());

      using (WebClient wc = new WebClient())
      {
        wc.UploadValues(ReportingURI, "POST", nv);
      }
    }

    public static void ReportWeb(NameValueCollection nv, string ReportingURI, string AssemblyVersion)
    {
      nv.Add("OS", Environment.OSVersion.Version.ToString());
      nv.Add("OSFriendly", Environment.OSVersion.VersionString);
      nv.Add("MinutesSystemStart", ((Environment.TickCount & Int32.MaxValue) / 60000).ToString());
      nv.Add("PrimaryMonitorSize", System.Windows.Forms.SystemInformation.PrimaryMonitorSize.ToString());
      nv.Add("AssemblyVersion", AssemblyVersion);
      nv.Add("Language", System.Threading.Thread.CurrentThread.CurrentCulture.ToString());

      using (WebClient wc = new WebClient())
      {
        wc.UploadValues(ReportingURI, "POST", nv);
      }
    }

  }
}
