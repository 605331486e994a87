// The start: does Visual Studio's part for one project file (stubs/VisualStudio's Host), loads the plug-in's package
// and runs its toolbar commands, typed one a line.
using System;
using VSCPPublishPlugin;
using static VSCPPublishPlugin.PackageCommandIDList;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // args[0] must be the path of a project file. With no argument this line throws before
            // anything is loaded, because the catch below covers only the command loop.
            var host = new VisualStudio.Host(args[0]);
            host.Load(new VSCPPublishPluginPackage(), GuidList.CommandSetGuid);
            Console.WriteLine("Commands: profiles, profile NAME, profile, status, publish, configure, quit");
            string line;
            // The loop ends at end of input, when ReadLine gives null, or on "quit" with any
            // surrounding spaces.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // The line splits into at most two parts, so everything after the first space,
                // spaces included, is one profile name; an empty line gives one empty word and
                // falls to the unknown-command case.
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                try
                {
                    switch (words[0])
                    {
                        case "profiles":
                            // Query returns what the command wrote to its out VARIANT, here the
                            // profile names as a string array.
                            Console.WriteLine(string.Join(Environment.NewLine, (string[])host.Query(cmdidProfilesListComboGetList)));
                            break;
                        case "profile":
                            if (words.Length > 1)
                                host.Invoke(cmdidProfilesListCombo, words[1]);
                            else
                                Console.WriteLine(host.Query(cmdidProfilesListCombo) ?? "(no profile)");
                            break;
                        case "status":
                            Console.WriteLine(host.Status(cmdidPublishButton) ? "Publish is enabled" : "Publish is disabled");
                            break;
                        case "publish":
                            host.Invoke(cmdidPublishButton, null);
                            break;
                        case "configure":
                            host.Invoke(cmdidConfigureProfilesButton, null);
                            break;
                        default:
                            Console.WriteLine("Unknown command: " + words[0]);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A failing command, such as an unknown profile name, only prints its message,
                    // and the loop carries on.
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
