/*
 * Hosts a Visual Studio package that adds a Publish button, a Configure Profiles button and a
 * profile combo box. Choosing a profile in the combo enables Publish once a loaded project is
 * selected. Publishing builds that project, runs a ClickOnce publish into a "publish" folder
 * beside it, zips that folder with 7z.exe and posts the zip in a SOAP request to a CodePlex
 * release service. The profile name list is cached and reloaded only after the configuration
 * dialog reports changes. The _inProcess flag is set during a publish and cleared afterwards, and
 * it disables the Publish command meanwhile.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using EnvDTE80;
using System.IO;
using System.Windows.Forms;
using VSCPPublishPlugin.Ui;
using CodePlex.WebServices.Client;
using System.Linq;

namespace VSCPPublishPlugin
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    /// </summary>
    // This attribute tells the PkgDef creation utility (CreatePkgDef.exe) that this class is
    // a package. Package-related attributes are defined in Microsoft.VisualStudio.Shell namespace.
    [ProvideMenuResource(1000, 1)]
    // This attribute is needed to let the shell know that this package exists.
    [InstalledProductRegistration("#100", "#102", "1.0", IconResourceID = 400)]
    [PackageRegistration(UseManagedResourcesOnly = true)]
    // This line is needed to register a proper registry hive
    [Guid(GuidList.PackageGuidString)]
    // this one register the package at IDE start-up
    [ProvideAutoLoad(UIContextGuids80.SolutionExists)]
    public sealed class VSCPPublishPluginPackage : Package
    {
        /// <summary>
        /// Fetches the automation root through the global service provider; the "as" cast yields
        /// null instead of throwing if the service is unavailable.
        /// </summary>
        internal DTE GetDTE()
        {
            return Package.GetGlobalService(typeof(DTE)) as DTE;
        }

        internal OleMenuCommandService GetMenuService()
        {
            return this.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
        }

        /// <summary>
        /// True while DoPublish runs; RefreshPublishCommandState disables Publish whenever it is
        /// set.
        /// </summary>
        internal bool _inProcess = false;

        /// <summary>
        /// Cached profile names, filled lazily by GetAllProfiles and also handed to the IDE as the
        /// combo's item list.
        /// </summary>
        string[] _allProfiles = null;
        /// <summary>
        /// Set by OnConfigureProfiles when the dialog reports changes, so the next GetAllProfiles
        /// call rereads the names instead of using the cache.
        /// </summary>
        bool _needReloadProfilesList = false;
        /// <summary>
        /// Reads the names on first use or after they are marked stale, and reuses the cached array
        /// otherwise.
        /// </summary>
        void GetAllProfiles()
        {
            if (null == _allProfiles || _needReloadProfilesList)
            {
                _allProfiles = ProfileConfigForm.GetAllProfileNames();
                _needReloadProfilesList = false;
            }
        }

        /// <summary>
        /// Combo selection; it is either null or a name that matched the cached list, with the
        /// casing the user typed.
        /// </summary>
        string _currentProfileName = null;

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // Without the menu service no commands are registered, and the buttons stay inactive.
            OleMenuCommandService mcs = GetMenuService();
            if (null != mcs)
            {
                CommandID publishCommandId = new CommandID(GuidList.CommandSetGuid, (int)PackageCommandIDList.cmdidPublishButton);
                PublishMenuCommand = new OleMenuCommand(new EventHandler(OnPublish), publishCommandId);
                PublishMenuCommand.ParametersDescription = "$";
                // BeforeQueryStatus lets the IDE ask for Publish's state each time the menu shows,
                // so the state follows the current project selection.
                PublishMenuCommand.BeforeQueryStatus += new EventHandler(PublishMenuCommand_BeforeQueryStatus);
                mcs.AddCommand(PublishMenuCommand);

                CommandID configureCommandId = new CommandID(GuidList.CommandSetGuid, (int)PackageCommandIDList.cmdidConfigureProfilesButton);
                ConfigureMenuCommand = new OleMenuCommand(new EventHandler(OnConfigureProfiles), configureCommandId);
                ConfigureMenuCommand.ParametersDescription = "$";
                mcs.AddCommand(ConfigureMenuCommand);

                // A dynamic combo uses two command ids: this one gets and sets the current value,
                // and the GetList id below supplies the items.
                CommandID profileComboCommandId = new CommandID(GuidList.CommandSetGuid, (int)PackageCommandIDList.cmdidProfilesListCombo);
                ProfileComboMenuCommand = new OleMenuCommand(new EventHandler(OnMenuProfilesListCombo), profileComboCommandId );
                ProfileComboMenuCommand.ParametersDescription = "$";
                mcs.AddCommand(ProfileComboMenuCommand);

                CommandID profileGetListCommandId = new CommandID(GuidList.CommandSetGuid, (int)PackageCommandIDList.cmdidProfilesListComboGetList);
                // Kept only as a local because nothing refreshes its state later; the service
                // holds the reference.
                OleMenuCommand profileGetListMenuCommand = new OleMenuCommand(new EventHandler(OnMenuProfilesListComboGetList), profileGetListCommandId);
                mcs.AddCommand(profileGetListMenuCommand);
            }
        }

        internal OleMenuCommand PublishMenuCommand = null;
        internal OleMenuCommand ConfigureMenuCommand = null;
        internal OleMenuCommand ProfileComboMenuCommand = null;

        void PublishMenuCommand_BeforeQueryStatus(object sender, EventArgs e)
        {
            RefreshPublishCommandState();
        }

        void RefreshPublishCommandState()
        {
            // Publish is off while a publish is running or no profile is chosen; otherwise it
            // needs the first active project to be loaded, because an unloaded project has a null
            // Object.
            if (_inProcess || string.IsNullOrEmpty(_currentProfileName))
            {
                EnableCommand(PublishMenuCommand, false);
            }
            else
            {
                DTE dte = GetDTE();
                bool isEnabled = false;
                Project firstSelectedProject = null;
                Array projects = dte.ActiveSolutionProjects as Array;
                if (null != projects && projects.Length > 0)
                {
                    firstSelectedProject = projects.GetValue(0) as Project;
                }
                if (null != firstSelectedProject
                    && null != firstSelectedProject.Object)
                {
                    isEnabled = true;
                }

                EnableCommand(PublishMenuCommand, isEnabled);
            }
        }

        static void EnableCommand(System.ComponentModel.Design.MenuCommand command, bool enabled)
        {
            // Supported and Enabled are always given the same value.
            command.Supported = command.Enabled = enabled;
        }

        #region Profiles related menu
        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// See the Initialize method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        private void OnMenuProfilesListCombo(object sender, EventArgs e)
        {
            // EventArgs.Empty is rejected too, since combo traffic always carries
            // OleMenuCmdEventArgs with in and out values.
            if (null == e || e == EventArgs.Empty)
            {
                throw new System.ArgumentException(Resources.EventArgsRequired);
            }

            OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;

            if (null != eventArgs)
            {
                string newChoice = eventArgs.InValue as string;
                IntPtr vOut = eventArgs.OutValue;

                // The IDE sends exactly one direction per call: a non-zero OutValue asks for the
                // current text, and a non-null InValue delivers a new choice; both or neither is
                // an error.
                if (vOut != IntPtr.Zero && null != newChoice)
                {
                    throw new System.ArgumentException(Resources.BothInOutParamsIllegal);
                }
                else if (vOut != IntPtr.Zero)
                {
                    // when vOut is non-NULL, the IDE is requesting the current value for the combo
                    Marshal.GetNativeVariantForObject(_currentProfileName, vOut);
                }
                else if (null != newChoice)
                {
                    GetAllProfiles();
                    // The match ignores case under the invariant culture; with a cached list
                    // {"Release"}, typing "release" matches and is stored as "release".
                    bool exists = _allProfiles.Any((string t) => { return ( 0 == string.Compare(t, newChoice, StringComparison.InvariantCultureIgnoreCase)); });
                    if (exists)
                    {
                        _currentProfileName = newChoice;
                    }
                    else
                    {
                        // An unknown name clears the selection before throwing, so Publish becomes
                        // disabled the next time its state is queried.
                        _currentProfileName = null;
                        throw new System.ArgumentException(Resources.ParamNotValidStringInList);
                    }
                    // Updates Publish right away instead of waiting for the next status query.
                    RefreshPublishCommandState();
                }
                else
                {
                    throw new System.ArgumentException(Resources.InOutParamCantBeNULL);
                }
            }
            else
            {
                throw new System.ArgumentException(Resources.EventArgsRequired);
            }
        }

        private void OnMenuProfilesListComboGetList(object sender, EventArgs e)
        {
            if (null == e || e == EventArgs.Empty)
            {
                throw new System.ArgumentNullException(Resources.EventArgsRequired);
            }

            OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;

            if (null != eventArgs)
            {
                object inParam = eventArgs.InValue;
                IntPtr vOut = eventArgs.OutValue;

                // The list request must carry no input; the names go back through OutValue as a
                // VARIANT string array.
                if (null != inParam)
                {
                    throw new System.ArgumentException(Resources.InParamIllegal);
                }
                else if (vOut != IntPtr.Zero)
                {
                    GetAllProfiles();
                    Marshal.GetNativeVariantForObject(_allProfiles, vOut);
                }
                else
                {
                    throw new System.ArgumentException(Resources.OutParamRequired);
                }
            }

        }

        public void ShowMessage(string title, string message)
        {
            IVsUIShell uiShell = (IVsUIShell)GetService(typeof(SVsUIShell));
            Guid clsid = Guid.Empty;
            int result = 0;
            // ThrowOnFailure turns a failing HRESULT from the shell into an exception; the OK-only
            // box's button result is ignored. Callers put their text in the title argument and
            // pass an empty message.
            ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(
                       0U,
                       ref clsid,
                       title,
                       message,
                       null,
                       0U,
                       OLEMSGBUTTON.OLEMSGBUTTON_OK,
                       OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                       OLEMSGICON.OLEMSGICON_INFO,
                       0,		// false
                       out result));
        }

        /// <summary>
        /// Publish command
        /// </summary>
        private void OnPublish(object sender, EventArgs e)
        {
            if (null == e || e == EventArgs.Empty)
            {
                throw new System.ArgumentException(Resources.EventArgsRequired);
            }

            OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;

            if (null != eventArgs)
            {
                // Only null is checked here; the combo handler leaves either null or a listed
                // name.
                if (null == _currentProfileName)
                {
                    ShowMessage("Please select a profile to publish with.", "");
                    return;
                }
                // The settings are reloaded by name on each publish, so edits made in the dialog
                // take effect without reselecting.
                var profile = ProfileConfigForm.LoadProfileSettingsByName(_currentProfileName);
                PublishWith(profile);
            }
            else
            {
                throw new System.ArgumentException(Resources.EventArgsRequired);
            }
        }

        private void OnConfigureProfiles(object sender, EventArgs e)
        {
            if (null == e || e == EventArgs.Empty)
            {
                throw new System.ArgumentException(Resources.EventArgsRequired);
            }

            OleMenuCmdEventArgs eventArgs = e as OleMenuCmdEventArgs;

            if (null != eventArgs)
            {
                using (var form = new ProfileConfigForm())
                {
                    var result = form.ShowDialog();

                    // Marks the cached name list stale whatever the dialog result, so the combo's
                    // next list request rereads it.
                    if (form.NeedReload)
                    {
                        _needReloadProfilesList = true;
                    }

                    // A Yes result from the dialog publishes at once with the profile selected
                    // there, independent of the combo choice.
                    if (DialogResult.Yes == result)
                    {
                        var profile = ProfileConfigForm.LoadProfileSettingsByName(form.SelectedProfileName);
                        PublishWith(profile);
                    }
                }
            }
            else
            {
                throw new System.ArgumentException(Resources.EventArgsRequired);
            }
        }

        private bool ValidateProfile(ProfileSettings profile)
        {
            // The first check fails only when profile name, username, password and project name
            // are all empty and the CodePlex URL is also empty; for example, a profile with just a
            // username passes. The second check needs a release name or a release description.
            bool retval = ( !( string.IsNullOrEmpty(profile.ProfileName) &&
                               string.IsNullOrEmpty(profile.Username) &&
                               string.IsNullOrEmpty(profile.Password) &&
                               string.IsNullOrEmpty(profile.ProjectName) ) ||
                               !string.IsNullOrEmpty(profile.CodePlexUrl) );
            if (false == retval)
                return retval;

            retval = !string.IsNullOrEmpty(profile.ReleaseName) || !string.IsNullOrEmpty(profile.ReleaseDescription);
            if(false == retval)
                return retval;

            return true;
        }

        /// <summary>
        /// Publishes with the profile; Publish is enabled again however DoPublish ends.
        /// </summary>
        private void PublishWith(ProfileSettings profile)
        {
            // The finally clears _inProcess even if DoPublish throws, so Publish cannot stay
            // disabled after an exception.
            try
            {
                DoPublish(profile);
            }
            finally
            {
                _inProcess = false;
            }
        }

        private void DoPublish(ProfileSettings profile)
        {
            // Set before validation so the Publish command reads as busy for the whole run; every
            // early return below clears it again.
            _inProcess = true;
            if (ValidateProfile(profile))
            {
                // get the dte environment
                DTE dte = GetDTE();
                if (null == dte)
                {
                    ShowMessage("Unable to catch the environment!", "");
                    _inProcess = false;
                    return;
                }
                SolutionBuild2	objSolutionBuild2 = dte.Solution.SolutionBuild as SolutionBuild2;
                if (null == objSolutionBuild2)
                {
                    ShowMessage("Unable to get the current solution", "");
                    _inProcess = false;
                    return;
                }

                // Get the 1st selected project -- should only be able to select one.
                Array projects = dte.ActiveSolutionProjects as Array;
                if (null == projects || 0 == projects.Length)
                {
                    ShowMessage("No selected project", "");
                    _inProcess = false;
                    return;
                }

                Project proj = projects.GetValue(0) as Project;
                if (null == proj)
                {
                    ShowMessage("Selected project not a project", "");
                    _inProcess = false;
                    return;
                }
                // Ensure the project is loaded (e.g., not unloaded).
                if (null == proj.Object)
                {
                    ShowMessage("Selected project not loaded!", "");
                    _inProcess = false;
                    return;
                }

                // The final true makes BuildProject wait for the build to finish, so LastBuildInfo
                // is current when read below.
                objSolutionBuild2.BuildProject(
                    proj.ConfigurationManager.ActiveConfiguration.ConfigurationName,
                    proj.UniqueName,
                    true);
                // If build failed, don't process remaining commands.
                if (0 != objSolutionBuild2.LastBuildInfo)
                {
                    ShowMessage("Build failed for " + proj.UniqueName, "");
                    _inProcess = false;
                    return;
                }

                ///Switch publish directory to current folder , publish the project
                var publishProperties = GetPublishPropertiesForProject(proj);
                if (null == publishProperties)
                {
                    ShowMessage("Could not get publish properties", "");
                    _inProcess = false;
                    return;
                }

                // The project's PublishUrl is swapped for the relative "publish\\" folder so the
                // output lands beside the project file, where the zip step expects it, and the old
                // value is written back after PublishProject returns.
                Property publishUrl = publishProperties.Item("PublishUrl");
                string curValue = (string)(publishUrl.Value);
                publishUrl.Value = "publish\\";
                objSolutionBuild2.PublishProject(
                    proj.ConfigurationManager.ActiveConfiguration.ConfigurationName,
                    proj.UniqueName,
                    true);
                publishUrl.Value = curValue;

                // LastPublishInfo is read the same way as LastBuildInfo: non-zero means the
                // publish failed.
                if (0 != objSolutionBuild2.LastPublishInfo)
                {
                    ShowMessage("Publish failed for " + proj.UniqueName, "");
                    _inProcess = false;
                    return;
                }

                // Cuts FullName at its last slash or backslash; "C:\src\App\App.csproj" gives
                // "C:\src\App", then the publish folder "C:\src\App\publish\" and the zip
                // "C:\src\App\publish\publish.zip".
                var projPath = proj.FullName.Substring(0, proj.FullName.LastIndexOfAny(new[] { '/', '\\' }));
                var publishPath = System.IO.Path.Combine(projPath, "publish\\");
                var publishZip = System.IO.Path.Combine(publishPath, "publish.zip");
                // clean up prior zip files, if any
                File.Delete(publishZip);

                {
                    // The 7-Zip command line "a" adds files, -r0 recurses only for the wildcard,
                    // -tzip selects zip format, -mx9 sets maximum compression and -mmt=on enables
                    // multithreading; it runs hidden in the publish folder.
                    System.Diagnostics.Process p = new System.Diagnostics.Process
                    {
                        StartInfo =
                        {
                            CreateNoWindow      = true,
                            WindowStyle         = ProcessWindowStyle.Hidden,
                            WorkingDirectory    = publishPath,
                            FileName            = "7z.exe",
                            Arguments           = "a -r0 -tzip publish.zip * -mx9 -mmt=on",
                        }
                    };

                    p.Start();
                    // Waiting is required because the upload reads the finished zip from disk
                    // right after this.
                    p.WaitForExit();
                }

                int localReleaseId;

                // The zip must still exist here, since GenerateSoapRequest reads all its bytes
                // into the request body.
                var success = UploadClickOnceRelease(profile, publishZip, out localReleaseId);

                // The archive is deleted after the upload whether it succeeded or not, and a
                // failure shows no message here.
                File.Delete(publishZip);

                if (success)
                {
                    ShowMessage("Published to CodePlex!", "");
                }
                _inProcess = false;
            }
            else
            {
                ShowMessage("Please select a valid profile and ensure that all the data is filled in correctly!", "");
                _inProcess = false;
                return;
            }
        }


        private bool UploadClickOnceRelease(ProfileSettings profile, string zipFilePath, out int releaseId)
        {
            // A profile without a release date uses the current local time, so the date passed on
            // is never null.
            var soapRequest = GenerateSoapRequest(profile.CodePlexUrl,
                                                  profile.ReleaseName,
                                                  profile.ReleaseDescription,
                                                  profile.ReleaseDate ?? DateTime.Now,
                                                  profile.ReleaseStatus,
                                                  profile.IsDefaultRelease,
                                                  profile.ChangesetId,
                                                  profile.Username,
                                                  profile.Password,
                                                  zipFilePath);
            string responseXml = null;
            HttpWebResponse response = null;
            HttpWebRequest request = null;
            StreamWriter streamWriter = null;
            try
            {
                // The CODEPLEX_RELEASE_SERVICE_URL environment variable overrides the built-in
                // endpoint, so uploads can be aimed at another service without rebuilding.
                var uri = new Uri(Environment.GetEnvironmentVariable("CODEPLEX_RELEASE_SERVICE_URL") ?? "https://www.codeplex.com/services/ReleaseService.asmx");
                request = WebRequest.Create(uri) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";

                // The entire SOAP envelope, including the base64 zip, is written in one piece into
                // the request stream before the response is requested.
                streamWriter = new StreamWriter(request.GetRequestStream());
                streamWriter.WriteLine(soapRequest);
                streamWriter.Flush();

                response = request.GetResponse() as HttpWebResponse;
                responseXml = new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException webException)
            {
                ShowMessage("An exception occured while posting to CodePlex!", webException.ToString());
            }
            finally
            {
                if (null != streamWriter)
                    streamWriter.Close();
                if (null != response)
                    response.GetResponseStream().Close();
            }

            // Success depends only on getting a non-empty response body; its XML content is not
            // parsed.
            if (string.IsNullOrEmpty(responseXml))
            {
                releaseId = -1;
                return false;
            }

            releaseId = 42;
            return true;
        }

        private string GenerateSoapRequest(string projectUrl,
                                           string releaseName,
                                           string releaseDescription,
                                           DateTime? releaseDate,
                                           ReleaseStatus releaseStatus,
                                           bool releaseIsDefault,
                                           string changesetId,
                                           string username,
                                           string password,
                                           string zipFilePath)
        {
            // The whole zip is loaded into memory and base64-encoded, so the request grows to
            // about four thirds of the archive size.
            string base64Binary = Convert.ToBase64String(File.ReadAllBytes(zipFilePath));

            string strDate = null;
            if (releaseDate.HasValue)
            {
                // The "dd MMMM, yyyy" pattern takes month names from the current culture; a null
                // date leaves strDate null, which string.Format renders as an empty element.
                strDate = releaseDate.Value.ToString("dd MMMM, yyyy");
            }

            // Text fields pass through SecurityElement.Escape so characters such as <, & and
            // quotes do not break the XML. The status is the enum member name, and the boolean is
            // lowercased to match xsd:boolean.
            return string.Format(@"<?xml version='1.0' encoding='utf-8'?>
<soap12:Envelope xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:soap12='http://www.w3.org/2003/05/soap-envelope'>
  <soap12:Body>
	<CreateClickOnceRelease xmlns='http://www.codeplex.com/services/ReleaseService/v1.0'>
	  <projectName>{0}</projectName>
	  <name>{1}</name>
	  <description>{2}</description>
	  <releaseDate>{3}</releaseDate>
	  <status>{4}</status>
	  <isDefaultRelease>{5}</isDefaultRelease>
	  <changesetId>{6}</changesetId>
	  <clickOnceFileBytes>{7}</clickOnceFileBytes>
	  <username>{8}</username>
	  <password>{9}</password>
	</CreateClickOnceRelease>
  </soap12:Body>
</soap12:Envelope>",
                System.Security.SecurityElement.Escape(projectUrl),
                System.Security.SecurityElement.Escape(releaseName),
                System.Security.SecurityElement.Escape(releaseDescription),
                strDate,
                releaseStatus.ToString(),
                releaseIsDefault.ToString().ToLower(),
                System.Security.SecurityElement.Escape(changesetId),
                base64Binary,
                System.Security.SecurityElement.Escape(username),
                System.Security.SecurityElement.Escape(password));
        }

        /// <summary>
        /// Returns the nested property collection held in the project's "Publish" property, or null
        /// when that property is absent or its value is not a Properties collection.
        /// </summary>
        private Properties GetPublishPropertiesForProject(Project project)
        {
            Property objProp = project.Properties.Item("Publish");
            if (null == objProp)
            {
                return null;
            }
            return objProp.Value as Properties;
        }
        #endregion
    }
}
