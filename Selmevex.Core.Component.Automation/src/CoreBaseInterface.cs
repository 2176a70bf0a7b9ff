/*
 * Serves as a base class for SOAP web services and prepares the shared runtime they use. The
 * constructor copies the CoreDBConnection connection string into ConnectionManager. InitializeCore
 * points file lookup at the site's bin folder, resets the toolkit factory when that folder
 * changes, wires the logging document to file, database and event-log connectors, and hooks
 * assembly resolution. CheckLicense asks a separate daemon over .NET remoting whether the product
 * is licensed. Failures become SOAP faults whose detail carries a failure code, built by the same
 * helpers the Throw methods use.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Preferences.Documents;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.License;

[WebService(Namespace="http://automation.example/webservices/core")]
[WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)]
public class CoreBaseInterface : WebService, ILicensedComponent
{
   public CoreBaseInterface()
   {
      // When the connection string is absent, ConnectionManager keeps whatever value it already
      // had.
      if (ConfigurationManager.ConnectionStrings["CoreDBConnection"] != null)
      {
         ConnectionManager.ConnectionString =
            ConfigurationManager.ConnectionStrings["CoreDBConnection"].ToString();                                                                             
      }
   }

   private static bool IsImpersonated()
   {
      // Any failure opening or reading the configuration is swallowed and treated as no
      // impersonation.
      bool impersonated=false;
      try
      {
         IdentitySection identitySection = 
            (IdentitySection)WebConfigurationManager.OpenWebConfiguration("~/").GetSection("system.web/identity");
               
         //If identity node exists and impersonate is set to true, then
         //impersonation must be enabled.
         if (identitySection != null)
         {
            impersonated = identitySection.Impersonate;
         }
      }
      catch {}            

      return impersonated;
   } 

   /// <summary>
   /// Verifies that the license is valid for this web service. If not then SoapExcepton is thrown.
   /// </summary>
   protected void CheckLicense()
   {
      // GetObject only builds a proxy, so a daemon that is not running shows up when IsLicensed is
      // called inside the try below.
      IRemoteProcessStart obj = (IRemoteProcessStart) Activator.GetObject(typeof(IRemoteProcessStart), "ipc://SelmevexCoreDaemon/CoreMessage");

      bool isLicensed;

      try
      {
         WindowsImpersonationContext context = null;
         // Under impersonation the request runs as the caller. Impersonating IntPtr.Zero reverts
         // to the process identity for the remoting call, and the finally block restores the
         // caller whether or not the call succeeds.
         if (IsImpersonated())
         {
            context = WindowsIdentity.Impersonate(IntPtr.Zero);
         }

         try
         {
            isLicensed = obj.IsLicensed();
         }
         finally
         {
            context?.Undo();
         }
      }
      catch
      {
         // Every exception from the identity switch or the remote call becomes this OtherFailure
         // fault.
         throw new SoapException("License check failed since CoreDaemon windows service is not running. ", SoapException.ServerFaultCode, Context.Request.Url.AbsoluteUri, 
            CreateFaultNode(EMessagingFailureCode.OtherFailure));
      }
         
      // This check sits outside the try, so its LicenseFailure fault is not replaced by the
      // OtherFailure fault above.
      if (!isLicensed)
      {
         throw new SoapException("Required license to run Web Service could not be obtained.", SoapException.ServerFaultCode, Context.Request.Url.AbsoluteUri, 
            CreateFaultNode(EMessagingFailureCode.LicenseFailure));
      }
   }

   protected virtual void InitializeCore()
   {
      lock(Sync)
      {
         // The root path is compared and set under the shared lock. The factory is cleared only
         // when the path changes, so repeated initialisation with the same bin folder keeps the
         // cached factory.
         string rootPath = Context.Server.MapPath(null) + @"\bin\";
         if (CoreFileUtility.GetRootPath() != rootPath)
         {
            CoreFileUtility.SetRootPath(rootPath);
            CoreToolkitFactory.ClearInstance();
         }
      }

      CoreDatabaseAnonymousDocument.IgnoreChildChanges = true;

      // Set up logging code
      string logFile = ConfigurationManager.AppSettings["Selmevex.Logging.Directory"];
      // With the setting "C:\Logs", the file becomes "C:\Logs\" plus the current tick count plus
      // ".log", so each initialisation gets a new file name. Without the setting, logFile stays
      // null and is passed on unchanged.
      if (logFile != null)
      {
         if (!logFile.EndsWith(@"\", StringComparison.Ordinal))
         {
            logFile += @"\";
         }

         logFile += DateTime.Now.Ticks + ".log";
      }

      IPreferences preferences = PreferencesUtility.Instance.GetPreferences();
      LoggingDocument.Instance.SetPreferences(preferences);

      IDataConnector fileConnector = new CoreFileConnector(logFile, FileMode.Append);
      LoggingDocument.Instance.SetFileLogConnector(fileConnector);

      IDatabaseConnector dbConnector = new CoreDatabaseConnector();
      LoggingDocument.Instance.SetDatabaseConnector(dbConnector);

      IEventLogConnector eventLogConnector = new CoreEventLogConnector();
      LoggingDocument.Instance.SetEventLogConnector(eventLogConnector);

      var logFormat = new CoreLogEntryFormat();
      LoggingDocument.Instance.SetLogEntryFormat(logFormat);

      LoggingDocument.Instance.SetApplicationType(LoggingApplicationType.SelmevexCore);

      // The handler is detached before it is attached, under the shared lock, so only one
      // subscription exists however often initialisation runs.
      lock(Sync)
      {
         AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
         AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
      }
   }

   public bool IsLicensed()
   {
      // Derived services override Bit to set which licence bits this check asks about.
      return CoreLicenseManager.AreBitsEnabled(Bit);
   }

   public virtual int Bit => 0;

   protected static XmlNode CreateFaultNode(EMessagingFailureCode inFailureCode)
   {
      XmlDocument doc = new XmlDocument();
      // The detail element uses the SOAP detail name and namespace so clients find the custom
      // content where SOAP places fault details.
      XmlNode faultNode = doc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);

      // The enum value travels as its name, for example LicenseFailure.
      AddDetailsToFaultNode(faultNode, inFailureCode.ToString());

      return faultNode;
   }

   protected static XmlNode CreateFaultNode(string inFailureCode)
   {
      XmlDocument doc = new XmlDocument();
      XmlNode faultNode = doc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);

      AddDetailsToFaultNode(faultNode, inFailureCode);

      return faultNode;
   }

   protected static void AddDetailsToFaultNode(XmlNode inFaultNode, string inDetails)
   {
      // The new element and attribute are created from the fault node's own document, since
      // XmlNode.AppendChild rejects nodes from another document.
      XmlDocument docFaultDetail = inFaultNode.OwnerDocument;

      //Creating Node under ROOT. All Custom nodes are added here
      XmlNode nodeFaultDetail = docFaultDetail.CreateNode(XmlNodeType.Element, "Failure", "http://tempuri.org/");

      XmlAttribute faultDetailAttribute = docFaultDetail.CreateAttribute("t", "Code", "http://tempuri.org/");
      faultDetailAttribute.Value = inDetails;

      //Appending the Error Code to the nocede
      nodeFaultDetail.Attributes.Append(faultDetailAttribute);

      //Appending the new node to the detail node
      inFaultNode.AppendChild(nodeFaultDetail);
   }

   protected void ThrowFormatNotFoundException()
   {
      throw new SoapException("Required format could not be obtained from core factory.", SoapException.ServerFaultCode, Context.Request.Url.AbsoluteUri, 
         CreateFaultNode(EMessagingFailureCode.FormatNotFound));
   }

   protected void ThrowConnectorNotFoundException()
   {
      throw new SoapException("Required connector could not be obtained from core factory.", SoapException.ServerFaultCode, Context.Request.Url.AbsoluteUri, 
         CreateFaultNode(EMessagingFailureCode.ConnectorNotFound));
   }

   /// <summary>
   /// By default the fault carries the OtherFailure code and no inner exception; an inner
   /// exception, when given, is kept on the SoapException.
   /// </summary>
   protected void ThrowOtherErrorException(string inMessage, Exception inInnerException = null, EMessagingFailureCode detailCode = EMessagingFailureCode.OtherFailure)
   {
      throw new SoapException(inMessage, SoapException.ServerFaultCode, Context.Request.Url.AbsoluteUri, CreateFaultNode(detailCode), inInnerException);
   }

   // Handle Resolving
   private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
   {
      var shortNameParts = args.Name.Split(',');

      // An assembly already loaded with the exact full name is returned first, so no second copy
      // is loaded from disk.
      foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
      {
         if (asm.GetName().FullName == args.Name)
         {
            return asm;
         }
      }

      if (FindAssembly(shortNameParts[0] + ".dll", out string assemblyPath))
      {
         return Assembly.LoadFile(assemblyPath);
      }
      return null;
         
   }

   /// <summary>
   /// Searches the root path and every subfolder, and uses a file only when exactly one matches.
   /// Zero or several matches return false, so the resolver returns null.
   /// </summary>
   static bool FindAssembly(string inAssemblyName, out string assemblyPath)
   {
      assemblyPath = null;

      string rootPath = CoreFileUtility.GetRootPath();
      if ((rootPath != null) && Directory.Exists(rootPath))
      {
         var assemblies = Directory.GetFiles(rootPath, inAssemblyName, SearchOption.AllDirectories);
         if (assemblies.Length == 1)
         {
            assemblyPath = assemblies[0];
            return true;
         }
      }
      return false;
   }

   /// <summary>
   /// A single lock shared by all instances; InitializeCore takes it around the root-path update
   /// and around the resolver subscription.
   /// </summary>
   private static readonly object Sync = new object();
}
