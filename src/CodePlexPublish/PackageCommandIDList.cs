namespace VSCPPublishPlugin
{
	/// <summary>
	/// This list contains all the command IDs used in the VSCPPublishPackage.vsct file.
	/// </summary>
	public static class PackageCommandIDList
	{
		/// <summary>
		/// Each value must equal the matching command ID in the .vsct file.
		/// </summary>
		public const uint cmdidProfilesListCombo = 0x101;
		public const uint cmdidProfilesListComboGetList = 0x102;
		public const uint cmdidPublishButton = 0x103;
		public const uint cmdidConfigureProfilesButton = 0x104;
	}
}
