/*
 * Drives the plug-in end to end through the Visual Studio host from stubs/. Each test sites a
 * fresh package on one shared host, saves profiles by clicking through the real Configure Profiles
 * dialog, then runs the toolbar commands and checks the host's recorded message boxes and the
 * files the release service wrote. The shared Environment fixture creates a two-file sample
 * project, puts stubs/ at the front of PATH and starts ReleaseService.exe under mono on a free
 * loopback port before the first test. Modal dialogs are driven by a Windows Forms timer that
 * ticks inside the dialog's own message loop, so a test can click buttons while ShowDialog blocks.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using CodePlex.WebServices.Client;
using VSCPPublishPlugin.Ui;
using Xunit;
using static VSCPPublishPlugin.PackageCommandIDList;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VSCPPublishPlugin.Tests
{
    /// <summary>
    /// One project opened in the stand-in of Visual Studio for all tests (VS's global services are those of the first
    /// package sited), stubs/ on PATH, and the release service stand-in on a free loopback port.
    /// </summary>
    public class Environment : IDisposable
    {
        public readonly string ProjectFolder = Temporary();
        public readonly string ReleasesFolder = Temporary();
        public readonly VisualStudio.Host Host;
        readonly Process releaseService;

        public Environment()
        {
            // The host builds this project only because Sample.csproj exists. Publishing copies
            // exactly these two files, which the publish test expects to find in the zip.
            File.WriteAllText(Path.Combine(ProjectFolder, "Sample.csproj"), "<Project />");
            File.WriteAllText(Path.Combine(ProjectFolder, "Program.cs"), "class Program { }");
            Host = new VisualStudio.Host(Path.Combine(ProjectFolder, "Sample.csproj"));

            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // The test binaries sit four folders below the folder holding stubs/. That folder goes
            // first on PATH for programs the plug-in starts; a test that empties PATH of it
            // expects the Win32Exception that Process.Start throws when a program cannot be found.
            string stubs = Path.GetFullPath(Path.Combine(bin, "../../../../stubs"));
            System.Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH"));
            // Port 0 lets the system choose a free port; the listener is stopped at once so that
            // the release service can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            // The same address goes into the environment, where the code under test can find the
            // service.
            System.Environment.SetEnvironmentVariable("CODEPLEX_RELEASE_SERVICE_URL", prefix);
            // The paths are quoted in case they contain spaces, and standard output is redirected
            // so the ready line can be read.
            releaseService = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "ReleaseService.exe") + "\" " + prefix + " \"" + ReleasesFolder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // This blocks until the service prints its first line, so no test posts before the
            // service is listening.
            Assert.StartsWith("Listening", releaseService.StandardOutput.ReadLine());
        }

        public static string Temporary()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        public void Dispose()
        {
            // Only the service process is stopped; the temporary folders are left behind.
            releaseService.Kill();
        }
    }

    public class PluginTests : IClassFixture<Environment>
    {
        readonly Environment environment;
        readonly VisualStudio.Host host;
        /// <summary>
        /// xUnit builds a new PluginTests for each test, so each test sites a new package with no
        /// profile selected, while the host and the service are shared.
        /// </summary>
        readonly VSCPPublishPluginPackage package = new VSCPPublishPluginPackage();

        public PluginTests(Environment environment)
        {
            this.environment = environment;
            host = environment.Host;
            // The list is cleared so that Messages.Last() and the DoesNotContain check see only
            // this test's message boxes.
            host.Messages.Clear();
            host.Load(package, GuidList.CommandSetGuid);
            // the profiles of each test are kept in an application-data folder of its own
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Environment.Temporary());
        }

        static ProfileSettings Profile(string name, string project)
        {
            // This builds a profile the plug-in accepts. The release service files the release
            // under the CodePlexUrl value: Profile("Main", "publishjob") ends up in
            // ReleasesFolder/publishjob, with projectName publishjob in release.xml, while
            // ProjectName stays Sample.
            return new ProfileSettings
            {
                ProfileName = name,
                Username = "me",
                Password = "secret",
                ProjectName = "Sample",
                CodePlexUrl = project,
                ReleaseName = name + " release",
                ReleaseDescription = "The " + name + " release",
                ReleaseDate = new DateTime(2026, 12, 1),
                ReleaseStatus = ReleaseStatus.Beta,
                IsDefaultRelease = true,
                ChangesetId = "1234"
            };
        }

        /// <summary>Opens the dialog by <paramref name="open"/> and, once it shows, drives it by <paramref name="act"/>, which closes it.</summary>
        static void WithDialog(Action open, Action<ProfileConfigForm> act)
        {
            // ShowDialog blocks the test thread in its own message loop, and a Windows Forms timer
            // ticks on that loop, so the tick handler is where the shown dialog can be driven.
            Exception error = null;
            var timer = new Timer { Interval = 10 };
            timer.Tick += delegate
            {
                ProfileConfigForm form = Application.OpenForms.OfType<ProfileConfigForm>().FirstOrDefault();
                if (form == null)
                    return;
                // The timer is stopped before act runs, so later ticks cannot enter act a second
                // time.
                timer.Stop();
                try
                {
                    act(form);
                }
                catch (Exception e)
                {
                    // The failure is kept and the dialog closed so that open() returns, and the
                    // error is then thrown on the test thread. If act neither closes the dialog
                    // nor fails, open() never returns.
                    error = e;
                    form.Close();
                }
            };
            timer.Start();
            open();
            timer.Dispose();
            if (error != null)
                throw error;
        }

        /// <summary>
        /// The search covers all nested panels; Single demands exactly one control with the name,
        /// and PerformClick runs the same handler a mouse click would.
        /// </summary>
        static void Click(Form form, string button)
        {
            ((Button)form.Controls.Find(button, true).Single()).PerformClick();
        }

        /// <summary>Types the profile into the dialog's editors, one named after each field of ProfileSettings.</summary>
        static void Fill(Form form, ProfileSettings profile)
        {
            // Every public instance field of ProfileSettings needs an editor with the same Name,
            // or Single throws. A null ReleaseDate becomes today's date with the check box
            // cleared, which is how the form shows that there is no date.
            foreach (FieldInfo field in typeof(ProfileSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                Control editor = form.Controls.Find(field.Name, true).Single();
                object value = field.GetValue(profile);
                if (editor is DateTimePicker)
                {
                    ((DateTimePicker)editor).Value = (DateTime?)value ?? DateTime.Today;
                    ((DateTimePicker)editor).Checked = value != null;
                }
                else if (editor is ComboBox)
                    ((ComboBox)editor).SelectedItem = value;
                else if (editor is CheckBox)
                    ((CheckBox)editor).Checked = (bool)value;
                else
                    editor.Text = (string)value;
            }
        }

        static void SaveProfiles(params ProfileSettings[] profiles)
        {
            // One dialog saves all the given profiles in turn: New empties the editors, Fill types
            // one profile and Save stores it.
            WithDialog(() => new ProfileConfigForm().ShowDialog(), form =>
            {
                foreach (ProfileSettings profile in profiles)
                {
                    Click(form, "New");
                    Fill(form, profile);
                    Click(form, "Save");
                }
                Click(form, "Close");
            });
        }

        [Fact]
        public void ProfileDialog_SavesReplacesAndDeletesProfiles()
        {
            // Second has no release date, to check that a missing date survives saving and
            // loading.
            ProfileSettings first = Profile("First", "first"), second = Profile("Second", "second");
            second.ReleaseDate = null;
            bool needReload = false;
            string message = null;
            WithDialog(() =>
            {
                using (var form = new ProfileConfigForm())
                {
                    form.ShowDialog();
                    needReload = form.NeedReload;
                }
            }, form =>
            {
                // First is saved twice, the first time with CodePlexUrl "old"; the second save
                // replaces it in place, so the order stays First, Second, Third.
                foreach (ProfileSettings profile in new[] { Profile("First", "old"), second, Profile("Third", "third"), first })
                {
                    Click(form, "New");
                    Fill(form, profile);
                    Click(form, "Save");
                }
                ((ListBox)form.Controls.Find("Profiles", true).Single()).SelectedItem = "Third";
                Click(form, "Delete");
                Click(form, "New");
                // A nameless profile is refused, and its message, read before the dialog closes,
                // must mention the name.
                Fill(form, Profile("", "nameless"));
                Click(form, "Save");
                message = form.Controls.Find("Message", true).Single().Text;
                Click(form, "Close");
            });

            Assert.Equal(new[] { "First", "Second" }, ProfileConfigForm.GetAllProfileNames());
            // The lookup ignores case and returns the later version of First, the one that
            // replaced the earlier save.
            Assert.True(ProfileConfigForm.LoadProfileSettingsByName("fIRST") == first);
            Assert.True(ProfileConfigForm.LoadProfileSettingsByName("SECOND") == second);
            Assert.True(ProfileConfigForm.LoadProfileSettingsByName("Nope") == ProfileSettings.Empty);
            Assert.Contains("name", message);
            Assert.True(needReload);
            string file = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "VSCPPublishPlugin", "Profiles.xml");
            // The password "secret" must not appear in the file as clear text.
            Assert.DoesNotContain("secret", File.ReadAllText(file));
        }

        [Fact]
        public void Load_RegistersTheFourCommands()
        {
            var commands = (IMenuCommandService)package.GetService(typeof(IMenuCommandService));
            foreach (uint id in new[] { cmdidProfilesListCombo, cmdidProfilesListComboGetList, cmdidPublishButton, cmdidConfigureProfilesButton })
                Assert.NotNull(commands.FindCommand(new CommandID(GuidList.CommandSetGuid, (int)id)));
        }

        [Fact]
        public void ProfilesList_GivesTheSavedNames()
        {
            SaveProfiles(Profile("Main", "main"), Profile("Nightly", "nightly"));

            Assert.Equal(new[] { "Main", "Nightly" }, host.Query(cmdidProfilesListComboGetList));
        }

        [Fact]
        public void ProfileCombo_TakesASavedNameInAnyCaseAndRefusesAnUnknownOne()
        {
            SaveProfiles(Profile("Main", "main"));

            // The combo keeps the name as typed, here MAIN, not the stored spelling.
            host.Invoke(cmdidProfilesListCombo, "MAIN");
            Assert.Equal("MAIN", host.Query(cmdidProfilesListCombo));

            // An unknown name throws ArgumentException and leaves no profile selected, so the
            // query gives null.
            Assert.Throws<ArgumentException>(() => host.Invoke(cmdidProfilesListCombo, "Nope"));
            Assert.Null(host.Query(cmdidProfilesListCombo));
        }

        [Fact]
        public void PublishState_NeedsAProfile()
        {
            SaveProfiles(Profile("Main", "main"));
            // A new package has no profile selected, so Publish stays disabled until one is
            // chosen.
            Assert.False(host.Status(cmdidPublishButton));

            host.Invoke(cmdidProfilesListCombo, "Main");
            Assert.True(host.Status(cmdidPublishButton));
        }

        [Fact]
        public void Publish_SendsTheBuiltProjectAsARelease()
        {
            SaveProfiles(Profile("Main", "publishjob"));
            host.Invoke(cmdidProfilesListCombo, "Main");

            host.Invoke(cmdidPublishButton, null);

            Assert.Equal("Published to CodePlex!", host.Messages.Last());
            // The id is 1 because the releases folder held no release for this project name
            // before.
            string release = Path.Combine(environment.ReleasesFolder, "publishjob", "1");
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(release, "Main release.zip")))
                Assert.Equal(new[] { "Program.cs", "Sample.csproj" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
            XElement fields = XElement.Load(Path.Combine(release, "release.xml"));
            Assert.Equal("publishjob", (string)fields.Element("projectName"));
            Assert.Equal("The Main release", (string)fields.Element("description"));
            Assert.Equal("Beta", (string)fields.Element("status"));
            Assert.Equal("1234", (string)fields.Element("changesetId"));
            Assert.Null(fields.Element("password"));
        }

        [Fact]
        public void Publish_StopsAtAMissingOrInvalidProfileAMissingArchiverAndARefusal()
        {
            ProfileSettings invalid = Profile("Invalid", "invalidjob"), refused = Profile("Refused", "refusedjob");
            // An empty release name and description make a profile the plug-in refuses before
            // posting; an empty username is refused only by the release service.
            invalid.ReleaseName = invalid.ReleaseDescription = "";
            refused.Username = "";
            SaveProfiles(invalid, refused);

            host.Invoke(cmdidPublishButton, null);
            Assert.Equal("Please select a profile to publish with.", host.Messages.Last());

            host.Invoke(cmdidProfilesListCombo, "Invalid");
            host.Invoke(cmdidPublishButton, null);
            Assert.Contains("valid profile", host.Messages.Last());
            Assert.False(Directory.Exists(Path.Combine(environment.ReleasesFolder, "invalidjob")));

            host.Invoke(cmdidProfilesListCombo, "Refused");
            string path = System.Environment.GetEnvironmentVariable("PATH");
            // With only the project folder on PATH, the archiver cannot be found. PATH is restored
            // before the asserts, so a failing assert cannot leave it broken for later tests.
            System.Environment.SetEnvironmentVariable("PATH", environment.ProjectFolder);
            Exception missingArchiver = Record.Exception(() => host.Invoke(cmdidPublishButton, null));
            System.Environment.SetEnvironmentVariable("PATH", path);
            Assert.IsType<System.ComponentModel.Win32Exception>(missingArchiver);
            Assert.True(host.Status(cmdidPublishButton));

            // With PATH restored the archive is made, but the service refuses the empty username,
            // and the plug-in reports the error instead of success.
            host.Invoke(cmdidPublishButton, null);
            Assert.StartsWith("An exception occured while posting to CodePlex!", host.Messages.Last());
            Assert.DoesNotContain("Published to CodePlex!", host.Messages);
            Assert.True(host.Status(cmdidPublishButton));
        }

        [Fact]
        public void ConfigureProfiles_ReloadsTheListAndPublishesWithTheDialogsProfile()
        {
            SaveProfiles(Profile("Main", "main"));
            Assert.Equal(new[] { "Main" }, host.Query(cmdidProfilesListComboGetList));

            // Publish in the dialog saves the Dialog profile and closes the dialog with
            // DialogResult.Yes; the plug-in then publishes with that profile.
            WithDialog(() => host.Invoke(cmdidConfigureProfilesButton, null), form =>
            {
                Click(form, "New");
                Fill(form, Profile("Dialog", "dialogjob"));
                Click(form, "Publish");
            });

            Assert.Equal("Published to CodePlex!", host.Messages.Last());
            Assert.True(File.Exists(Path.Combine(environment.ReleasesFolder, "dialogjob", "1", "Dialog release.zip")));
            // The profile list was reread after the dialog closed, so Dialog follows Main.
            Assert.Equal(new[] { "Main", "Dialog" }, host.Query(cmdidProfilesListComboGetList));
        }
    }
}
