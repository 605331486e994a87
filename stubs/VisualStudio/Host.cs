// Stand-in of Visual Studio's own side: the services VS hands a package (a DTE whose solution holds one project,
// and SVsUIShell), and the way VS sites a package and runs its commands.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    public class Host : IServiceProvider
    {
        public readonly List<string> Messages = new List<string>();
        readonly object dte, uiShell;
        Package package;
        Guid commandSet;
        string publishUrl = "";
        int lastBuildInfo = -1, lastPublishInfo = -1;

        /// <summary>Opens a solution holding the given project, selected and loaded.</summary>
        public Host(string projectFile)
        {
            projectFile = Path.GetFullPath(projectFile);
            string projectFolder = Path.GetDirectoryName(projectFile);
            var publishUrlProperty = ComObject.Make<Property>(new Members {
                ["get_Value"] = a => publishUrl,
                ["set_Value"] = a => { publishUrl = (string)a[0]; return null; } });
            var publishProperty = ComObject.Make<Property>(new Members {
                ["get_Value"] = a => ComObject.Make<Properties>(new Members { ["Item"] = b => publishUrlProperty }) });
            var configuration = ComObject.Make<Configuration>(new Members { ["get_ConfigurationName"] = a => "Debug" });
            var project = ComObject.Make<Project>(new Members {
                ["get_Object"] = a => projectFile,
                ["get_UniqueName"] = a => Path.GetFileName(projectFile),
                ["get_FullName"] = a => projectFile,
                ["get_ConfigurationManager"] = a => ComObject.Make<ConfigurationManager>(new Members { ["get_ActiveConfiguration"] = b => configuration }),
                ["get_Properties"] = a => ComObject.Make<Properties>(new Members { ["Item"] = b => publishProperty }) });
            var solutionBuild = ComObject.Make<SolutionBuild>(new Members {
                ["BuildProject"] = a => { lastBuildInfo = File.Exists(projectFile) ? 0 : 1; return null; },
                ["get_LastBuildInfo"] = a => lastBuildInfo,
                ["PublishProject"] = a =>
                {
                    // Visual Studio publishes the build output; this stub only copies the files
                    // directly in the project folder to publishUrl, taken relative to that folder,
                    // and always reports 0 failures.
                    string target = Path.Combine(projectFolder, publishUrl);
                    Directory.CreateDirectory(target);
                    foreach (string file in Directory.GetFiles(projectFolder))
                        File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                    lastPublishInfo = 0;
                    return null;
                },
                ["get_LastPublishInfo"] = a => lastPublishInfo });
            var solution = ComObject.Make<Solution>(new Members { ["get_SolutionBuild"] = a => solutionBuild });
            dte = ComObject.Make<DTE>(new Members {
                ["get_Solution"] = a => solution,
                ["get_ActiveSolutionProjects"] = a => new object[] { project } });
            uiShell = ComObject.Make<IVsUIShell>(new Members {
                ["ShowMessageBox"] = a =>
                {
                    // Visual Studio shows a modal message box and returns the button the user
                    // pressed; this stub prints the title and text, records them in Messages and
                    // always answers IDOK.
                    string message = (a[2] + Environment.NewLine + a[3]).Trim();
                    Console.WriteLine(message);
                    Messages.Add(message);
                    a[10] = 1; // IDOK
                    return 0;
                } });
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(DTE))
                return dte;
            return serviceType == typeof(SVsUIShell) ? uiShell : null;
        }

        /// <summary>Sites the package, whose commands belong to the given command set.</summary>
        public void Load(Package package, Guid commandSet)
        {
            this.package = package;
            this.commandSet = commandSet;
            package.SetSite(this);
        }

        OleMenuCommand Command(uint id)
        {
            var commands = (IMenuCommandService)package.GetService(typeof(IMenuCommandService));
            return (OleMenuCommand)commands.FindCommand(new CommandID(commandSet, (int)id));
        }

        /// <summary>Whether the command is enabled, after it has had the chance to update itself.</summary>
        public bool Status(uint id)
        {
            OleMenuCommand command = Command(id);
            return command.OleStatus >= 0 && command.Enabled;
        }

        public void Invoke(uint id, object inValue)
        {
            Command(id).Invoke(inValue, IntPtr.Zero);
        }

        /// <summary>Asks the command for its value through an out VARIANT.</summary>
        public object Query(uint id)
        {
            IntPtr variant = Marshal.AllocCoTaskMem(32);
            try
            {
                Marshal.GetNativeVariantForObject(null, variant);
                Command(id).Invoke(null, variant);
                return Marshal.GetObjectForNativeVariant(variant);
            }
            finally
            {
                Marshal.FreeCoTaskMem(variant);
            }
        }

        class Members : Dictionary<string, Func<object[], object>>
        {
        }

        /// <summary>A COM object of VS, answering the members it is given by name.</summary>
        class ComObject : RealProxy, IRemotingTypeInfo
        {
            readonly Members members;

            ComObject(Type type, Members members) : base(type)
            {
                this.members = members;
                TypeName = type.FullName;
            }

            public static T Make<T>(Members members)
            {
                return (T)new ComObject(typeof(T), members).GetTransparentProxy();
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return true;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                object[] args = call.Args;
                Func<object[], object> member;
                if (!members.TryGetValue(call.MethodName, out member))
                    throw new NotSupportedException(TypeName + "." + call.MethodName);
                object result = member(args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
        }
    }
}
