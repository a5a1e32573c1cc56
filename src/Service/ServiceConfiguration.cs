/*
 * Installs a Windows service or changes an existing one's configuration through the Win32 service
 * control manager, called by P/Invoke. Each public method opens the local manager, gets a service
 * handle (OpenService to change, CreateService to install), acts on it, then closes the service
 * handle before the manager handle. A handle that can't be obtained ends the call with false
 * rather than an exception, and caught exceptions are rethrown. The nested enums hold the numeric
 * Win32 values passed as access masks and settings. No state is kept between calls, since every
 * call opens and closes its own handles.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Management;
namespace Valrovio.Framework.Service
{
    /// <summary>
    /// Thin wrapper over the Win32 service control manager; every handle is pointer-sized
    /// (IntPtr) and zero means the call failed.
    /// </summary>
    public class ServiceConfiguration
    {
        [DllImport("kernel32.dll")]  
        public static extern int GetLastError();    
        /// <summary>
        /// Null machine and database names select the local computer's active services database,
        /// and a zero return means the manager could not be opened.
        /// </summary>
        [DllImport("advapi32.dll")]    
        public static extern IntPtr OpenSCManager(        
            string machineName,        
            string databaseName,       
            ServiceControlAccessRights desiredAccess);  
        [DllImport("advapi32.dll")]    
        public static extern bool CloseServiceHandle(IntPtr hSCObject);  
        [DllImport("advapi32.dll")]  
        public static  extern IntPtr CreateService(     
            IntPtr hSCManager,      
            string serviceName,     
            string displayName,     
            ServiceControlAccessRights desiredAccess,     
            ServiceControlType serviceType,     
            ServiceStartType startType,     
            ServiceErrorType errorControl,     
            string pathName,     
            string loadOrderGroup,     
            string tagId,     
            string dependencies,     
            string serviceStartName,     
            string password  ); 
        [DllImport("advapi32.dll")]  
        public static extern IntPtr OpenService(      
            IntPtr hSCManager,       
            string serviceName,       
            ServiceControlAccessRights desiredAccess  );  
        [DllImport("advapi32.dll")]   
        public static extern IntPtr LockServiceDatabase(IntPtr handle);
        [DllImport("advapi32.dll")]    
        public static extern bool UnlockServiceDatabase(IntPtr handle);
        /// <summary>
        /// A type or error control of ServiceNoChange (-1) and a null string leave that setting of
        /// the service as it is, so callers can change only some fields.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern bool ChangeServiceConfig(
             IntPtr hService,
           ServiceControlType dwServiceType,
           ServiceStartType startType,
           ServiceErrorType errorControl,
           string lpBinaryPathName,
           string lpLoadOrderGroup,
           IntPtr lpdwTagId,
           string lpDependencies,
           string lpServiceStartName,
           string lpPassword,
           string lpDisplayName
           );
        
        /// <summary>
        /// AllAccess joins the standard rights 0xF0000 with the six manager bits 0x01 through 0x20
        /// (together 0x3F), giving 0xF003F.
        /// </summary>
        [Flags]
        public enum ServiceControlAccessRights : int
        {
            StandardRightsRequired = 0xF0000,
            Connect = 0x0001,
            CreateService = 0x0002,
            EnumerateService = 0x0004,
            Lock = 0x0008,
            QueryLockStatus = 0x0010,
            ModifyBootConfig = 0x0020,
            AllAccess = StandardRightsRequired |
                        Connect | CreateService |
                        EnumerateService | Lock |
                        QueryLockStatus | ModifyBootConfig,
        };
        /// <summary>
        /// Members are bits that can be joined; InstallService builds OwnProcess |
        /// InteractiveProcess = 0x10 | 0x100 = 0x110 when no account name is given.
        /// </summary>
        [Flags]
        public enum ServiceControlType : int
        {
            OwnProcess = 0x00000010,
            ShareProcess = 0x00000020,
            KernelDriver = 0x00000001,
            FileSystemDriver = 0x00000002,
            InteractiveProcess = 0x00000100,
            ServiceNoChange = -1,
        }
        /// <summary>
        /// Each member is one Win32 start code and is passed alone, e.g. DemandStart = 3 means the
        /// service starts only when asked.
        /// </summary>
        [Flags]
        public enum ServiceStartType : int
        {
            BootStart = 0,
            SystemStart = 1,
            AutoStart = 2,
            DemandStart = 3,
            Disabled = 4,
        }
        [Flags]
        public enum ServiceErrorType : int
        {
            ErrorIgnore = 0,
            ErrorNormal = 1,
            ErrorSevere = 2,
            ErrorCritical = 3,
            ServiceNoChange = -1,
        }
        /// <summary>
        /// AllAccess 0xF01FF is the standard rights 0xF0000 plus all nine service bits, 0x001
        /// through 0x100, which together make 0x1FF.
        /// </summary>
        [Flags]
        public enum ServiceSpecificAccessType : int
        {
            QueryConfig = 0x0001,
            ChangeConfig = 0x0002,
            QueryStatus = 0x0004,
            EnumerateDependents = 0x0008,
            Start = 0x0010,
            Stop = 0x0020,
            PausContinue = 0x0040,
            Interrogate = 0x0080,
            UserDefinedControl = 0x0100,
            AllAccess = 0xF01FF,
        }
 
        /// <summary>
        /// Binary path, load order group, tag, dependencies and display name are passed as null or
        /// zero, so only the type, start type, error control, account and password are changed; the
        /// result is ChangeServiceConfig's own success flag.
        /// </summary>
        public bool ChangeService(ServiceControlType servicecontroltype,ServiceStartType servicestarttype,ServiceErrorType serviceerrortype,
            string strServiceName, string strStartName, string strStartPass  )
        {
             try
             {          
                  ///Open Service control manager          
                IntPtr hSCManager =
                    OpenSCManager(null, null, ServiceControlAccessRights.AllAccess);  
                // Nothing is open yet, so the call can return without cleanup.
                if (hSCManager == IntPtr.Zero)          
                {   
                    return false;          
                }                  /// Open service           
                IntPtr hService = OpenService(hSCManager, strServiceName,
                    ServiceControlAccessRights.AllAccess);          
                if (hService == IntPtr.Zero)          
                {           
                    // The manager handle is released here, because the early return skips the
                    // closes at the end.
                    CloseServiceHandle(hSCManager);
                    return false;          
                }
                
                    bool res = ChangeServiceConfig(hService, servicecontroltype,
                servicestarttype, serviceerrortype, null, null,
                IntPtr.Zero, null, strStartName, strStartPass, null
                );
                // The service handle is closed before the manager handle it was opened through.
                CloseServiceHandle(hService);
                CloseServiceHandle(hSCManager);
                return res;
         }
         catch (Exception exp)
         {        
                      throw exp;      
         }
        }
        /// <summary>
        /// The service is created to start on demand in its own process, with normal error control,
        /// strPath as its executable, and the given account and password; a null strStartName
        /// leaves the account unset, which runs it as LocalSystem.
        /// </summary>
        public bool InstallService( string strPath, string strServiceName,
            string strDispName, string strStartName, string strStartPass  )
        {        
            try
            {     
                ///Open Service control manager
                IntPtr hSCManager =
                    OpenSCManager(null, null, ServiceControlAccessRights.AllAccess);  
                if (hSCManager == IntPtr.Zero)          
                {   
                    return false;          
                }
            ////Install the service with display name and service name.  
            IntPtr hService = CreateService(hSCManager, strServiceName, strDispName,
                ServiceControlAccessRights.StandardRightsRequired
                | ServiceControlAccessRights.CreateService
                | ServiceControlAccessRights.ModifyBootConfig,
                ServiceControlType.OwnProcess
                | (strStartName == null ? ServiceControlType.InteractiveProcess : 0), //set this flag to enable      
            //service to interact with the desktop; only LocalSystem (no account name) may.          
                ServiceStartType.DemandStart,
                ServiceErrorType.ErrorNormal, strPath, null, null,
                null, strStartName, strStartPass  );
              // A zero handle means creation failed, for example because a service with that name
              // already exists; the method then only reports false.
              if (hService == IntPtr.Zero)          
        {           
            int lastError = GetLastError();   
            CloseServiceHandle(hService);        
            CloseServiceHandle(hSCManager);
            return false;          
        }        
            // The new handle is not handed back, so any later work on the service opens it again
            // by name, as ChangeService does.
            CloseServiceHandle(hService);        
            CloseServiceHandle(hSCManager);
            return true;     
      }    
      catch (Exception exp)
      {        
     throw exp;      
     }  
     }
    }
}
