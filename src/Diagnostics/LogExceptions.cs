using System.Diagnostics;
using System.Web;
using System.Security;
using System.Management;
using System.Net.Mail;
using Microsoft.Win32;
using System.Data.SqlClient;


namespace Valrovio.Framework.Diagnostics
{
  /// <summary>
  /// Destination for logged exceptions.
  /// </summary>
  public enum LogType
  {
    /// <summary>
    /// Values are implicit from 0 in listed order: EventLog is 0 and Both is 3. Reordering changes
    /// them.
    /// </summary>
    EventLog, Email, Web, Both
  };

  /// <summary>
  /// Error, Warning, or Information.
  /// </summary>
  public enum EventType
  {
    Information, Warning, Error
  };
}
