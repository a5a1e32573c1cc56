/*
 * Declares the contract for a shared configuration source: a settings table exposed whole as a
 * Hashtable and key by key through a read-only string indexer, stored connection string, server
 * and port values, a Windows Forms HelpProvider, and a set of SqlConnection overloads that each
 * return a string built from progressively more connection details.
 */
using System.Collections;
using System.Windows.Forms;

namespace Valrovio.Framework.GlobalConfiguration
{
  public interface IGlobalConfiguration
  {
    #region Properties

    Hashtable Value
    {
      set;
      get;
    }

    string this[string key]
    {
      get;
    }

    string ConnectionStringValue
    {
      get;
      set;
    }

    string ServerValue
    {
      get;
      set;
    }

    string PortValue
    {
      get;
      set;
    }

    #endregion

    #region Methods

    string SqlConnection(string ServerName);

    string SqlConnection(string ServerName, string Port);

    string SqlConnection(string ServerName, string Port, int Timeout);

    string SqlConnection(string ServerName, string Port, int Timeout, string Instance, string Database);

    /// <summary>
    /// The only overload that takes credentials but no timeout.
    /// </summary>
    string SqlConnection(string ServerName, string Port, string Instance, string Database,
      string User, string Password);

    string SqlConnection(string ServerName, string Port, int Timeout, string Instance,
      string Database, string User, string Password);

    string SqlConnection(string ServerName, string Port, int Timeout, string Instance,
      string Database, string User, string Password, bool TrustServerCertificate, bool Encrypt);

    HelpProvider HelpProvider
    {
      get;
    }

    #endregion
  }
}
