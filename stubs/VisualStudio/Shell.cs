// Stand-in of Visual Studio's managed package framework (Microsoft.VisualStudio.Shell.15.0), whose runtime needs
// Visual Studio itself: only the types and members the plug-in calls.
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio
{
    public static class ErrorHandler
    {
        public static int ThrowOnFailure(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            return hr;
        }
    }
}

namespace Microsoft.VisualStudio.Shell
{
    public abstract class Package : IServiceProvider
    {
        static IServiceProvider globalSite;
        IServiceProvider site;
        OleMenuCommandService menuService;

        public static object GetGlobalService(Type serviceType)
        {
            return globalSite?.GetService(serviceType);
        }

        /// <summary>Keeps the site and initializes the package, as VS does when it loads it.</summary>
        public void SetSite(IServiceProvider site)
        {
            this.site = site;
            if (globalSite == null)
                globalSite = site;
            Initialize();
        }

        protected virtual void Initialize()
        {
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IMenuCommandService))
                return menuService ?? (menuService = new OleMenuCommandService(this));
            return site?.GetService(serviceType);
        }
    }

    public class OleMenuCommandService : MenuCommandService
    {
        public OleMenuCommandService(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }
    }

    public class OleMenuCommand : MenuCommand
    {
        readonly EventHandler invokeHandler;

        public OleMenuCommand(EventHandler invokeHandler, CommandID id) : base(invokeHandler, id)
        {
            this.invokeHandler = invokeHandler;
        }

        public string ParametersDescription { get; set; }

        public event EventHandler BeforeQueryStatus;

        public override int OleStatus
        {
            get
            {
                BeforeQueryStatus?.Invoke(this, EventArgs.Empty);
                return base.OleStatus;
            }
        }

        public override void Invoke(object inArg)
        {
            Invoke(inArg, IntPtr.Zero);
        }

        public virtual void Invoke(object inArg, IntPtr outArg)
        {
            invokeHandler(this, new OleMenuCmdEventArgs(inArg, outArg));
        }
    }

    public class OleMenuCmdEventArgs : EventArgs
    {
        public OleMenuCmdEventArgs(object inParam, IntPtr outParam)
        {
            InValue = inParam;
            OutValue = outParam;
        }

        public object InValue { get; }
        public IntPtr OutValue { get; }
    }

    /// <summary>
    /// In Visual Studio's framework these registration attributes take part in registering the
    /// package when it is built; in this stub they only store their arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(int resourceID, int version)
        {
            ResourceID = resourceID;
            Version = version;
        }

        public int ResourceID { get; }
        public int Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
            ProductName = productName;
            ProductDetails = productDetails;
            ProductId = productId;
        }

        public string ProductName { get; }
        public string ProductDetails { get; }
        public string ProductId { get; }
        public int IconResourceID { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUiContextGuid)
        {
            LoadGuid = new Guid(cmdUiContextGuid);
        }

        public Guid LoadGuid { get; }
    }
}
