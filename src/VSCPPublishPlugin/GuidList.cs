/*
 * Holds the package and command-set GUIDs as constant strings, which attributes can use, and as
 * parsed Guid values for runtime command registration.
 */
using System;

namespace VSCPPublishPlugin
{
    public static class GuidList
    {
        public const string PackageGuidString = "32313a05-2e98-420f-adda-5d780102bd18";
        public const string CommandSetGuidString = "6D957B6F-5F7D-4DF5-A126-89C270BCC481";

        public static readonly Guid PackageGuid = new Guid(PackageGuidString);
        public static readonly Guid CommandSetGuid = new Guid(CommandSetGuidString);
    }
}
