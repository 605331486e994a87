/*
 * Edits named publishing profiles in a dialog and keeps the whole set in one XML file as a
 * List<ProfileSettings>, with each password encrypted by Windows DPAPI for the current user and
 * stored as base64 text. The static members read the file afresh on every call, so the name list
 * and the lookup by name always see what was last stored. The dialog keeps its own list, loaded
 * once when it is built, and this list must stay in the same order as the items of the Profiles
 * list box, because a list box index is used to pick and delete entries. Every Save or Delete
 * rewrites the whole file, refills the list box from that file and sets NeedReload. Publish saves
 * first and closes the dialog with DialogResult.Yes only if that save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using CodePlex.WebServices.Client;

namespace VSCPPublishPlugin.Ui
{
	/// <summary>
	/// The Configure Profiles dialog, and the store of the saved profiles: one XML file in the user's application-data folder,
	/// with each password encrypted for the current user.
	/// </summary>
	public class ProfileConfigForm : Form
	{
		/// <summary>
		/// One serializer serves the whole file, which holds a single list in save order.
		/// </summary>
		static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<ProfileSettings>));

		static string ProfilesFile
		{
			// The path is worked out on every use, so a change of the application-data folder (the
			// tests move it for each test) takes effect on the next read or write.
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VSCPPublishPlugin", "Profiles.xml"); }
		}

		/// <summary>
		/// A missing file means no profiles yet and gives an empty list, not an error; otherwise
		/// the file is read whole and each password is passed through Unprotect before callers see
		/// it.
		/// </summary>
		static List<ProfileSettings> LoadAllProfiles()
		{
			if (!File.Exists(ProfilesFile))
				return new List<ProfileSettings>();
			using (var stream = File.OpenRead(ProfilesFile))
				return ((List<ProfileSettings>)Serializer.Deserialize(stream)).Select(p => { p.Password = Unprotect(p.Password); return p; }).ToList();
		}

		static string Protect(string password)
		{
			// Encodes the text as UTF-8, encrypts it with DPAPI under the current user's key with
			// no extra entropy, then converts it to base64 so it fits in an XML string; only the
			// same Windows user can decrypt it.
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
		}

		/// <summary>Decrypts a password that Protect gave; one that a profile file keeps unencrypted is taken as it is.</summary>
		static string Unprotect(string password)
		{
			// Text that is not base64 throws FormatException, and base64 that is not this user's
			// DPAPI data throws CryptographicException; either way the input comes back unchanged.
			// For example "secret" has six characters, not a multiple of four, so base64 decoding
			// fails and "secret" is returned.
			try
			{
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(password), null, DataProtectionScope.CurrentUser));
			}
			catch (Exception e) when (e is FormatException || e is CryptographicException)
			{
				return password;
			}
		}

		/// <summary>
		/// Names come in stored order, so a new profile appears after the older ones and a replaced
		/// one keeps its place.
		/// </summary>
		public static string[] GetAllProfileNames()
		{
			return LoadAllProfiles().Select(p => p.ProfileName).ToArray();
		}

		public static ProfileSettings LoadProfileSettingsByName(string name)
		{
			// Names are compared ignoring case under invariant rules, and the first match wins; no
			// match gives ProfileSettings.Empty rather than null.
			foreach (var profile in LoadAllProfiles())
				if (string.Equals(profile.ProfileName, name, StringComparison.InvariantCultureIgnoreCase))
					return profile;
			return ProfileSettings.Empty;
		}

		/// <summary>
		/// This list is read once, when the dialog is built. Its order must match the Profiles list
		/// box, whose SelectedIndex is used to index it; StoreProfiles refills the list box from
		/// the file it has just written from this list, which keeps the two in step.
		/// </summary>
		readonly List<ProfileSettings> _profiles = LoadAllProfiles();
		/// <summary>
		/// Each editor's Name equals a field name of ProfileSettings. The tests find the editors by
		/// these names.
		/// </summary>
		readonly ListBox _profileList = new ListBox { Name = "Profiles", Height = 100 };
		readonly TextBox _profileName = new TextBox { Name = "ProfileName" };
		readonly TextBox _username = new TextBox { Name = "Username" };
		readonly TextBox _password = new TextBox { Name = "Password", UseSystemPasswordChar = true };
		readonly TextBox _projectName = new TextBox { Name = "ProjectName" };
		readonly TextBox _codePlexUrl = new TextBox { Name = "CodePlexUrl" };
		readonly TextBox _releaseName = new TextBox { Name = "ReleaseName" };
		readonly TextBox _releaseDescription = new TextBox { Name = "ReleaseDescription", Multiline = true, Height = 60 };
		readonly DateTimePicker _releaseDate = new DateTimePicker { Name = "ReleaseDate", ShowCheckBox = true, Format = DateTimePickerFormat.Short };
		readonly ComboBox _releaseStatus = new ComboBox { Name = "ReleaseStatus", DropDownStyle = ComboBoxStyle.DropDownList };
		readonly CheckBox _isDefaultRelease = new CheckBox { Name = "IsDefaultRelease" };
		readonly TextBox _changesetId = new TextBox { Name = "ChangesetId" };
		readonly Label _message = new Label { Name = "Message", AutoSize = true };

		/// <summary>True once the saved profiles have changed.</summary>
		public bool NeedReload { get; private set; }

		/// <summary>The profile to publish with, when the dialog closes with DialogResult.Yes.</summary>
		public string SelectedProfileName { get; private set; }

		public ProfileConfigForm()
		{
			Text = "Configure Profiles";
			ClientSize = new Size(460, 520);
			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			AddRow(layout, "Profiles", _profileList);
			AddRow(layout, "Profile name", _profileName);
			AddRow(layout, "Username", _username);
			AddRow(layout, "Password", _password);
			AddRow(layout, "Project name", _projectName);
			AddRow(layout, "CodePlex URL", _codePlexUrl);
			AddRow(layout, "Release name", _releaseName);
			AddRow(layout, "Description", _releaseDescription);
			AddRow(layout, "Release date", _releaseDate);
			AddRow(layout, "Status", _releaseStatus);
			AddRow(layout, "Default release", _isDefaultRelease);
			AddRow(layout, "Changeset", _changesetId);
			var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
			AddButton(buttons, "New", delegate { _profileList.ClearSelected(); ShowProfile(ProfileSettings.Empty); });
			AddButton(buttons, "Delete", delegate { DeleteProfile(); });
			AddButton(buttons, "Save", delegate { SaveProfile(); });
			AddButton(buttons, "Publish", delegate
			{
				// Only a profile that saved, meaning it has a name, is handed back; setting
				// DialogResult on a modal form closes it, and ShowDialog then returns Yes.
				if (SaveProfile())
				{
					SelectedProfileName = _profileName.Text;
					DialogResult = DialogResult.Yes;
				}
			});
			AddButton(buttons, "Close", delegate { Close(); });
			layout.Controls.Add(buttons);
			layout.SetColumnSpan(buttons, 2);
			layout.Controls.Add(_message);
			layout.SetColumnSpan(_message, 2);
			Controls.Add(layout);

			// The enum values are added boxed, so setting SelectedItem to a profile's
			// ReleaseStatus finds the equal item, and ReadProfile can unbox SelectedItem straight
			// back.
			_releaseStatus.Items.AddRange(Enum.GetValues(typeof(ReleaseStatus)).Cast<object>().ToArray());
			_profileList.Items.AddRange(GetAllProfileNames());
			_profileList.SelectedIndexChanged += delegate
			{
				// The event also fires when the selection is cleared (index -1); in that case the
				// editors keep what they show.
				if (_profileList.SelectedIndex >= 0)
					ShowProfile(_profiles[_profileList.SelectedIndex]);
			};
			ShowProfile(ProfileSettings.Empty);
		}

		static void AddRow(TableLayoutPanel layout, string label, Control editor)
		{
			// The layout has two columns and fills row by row, so each label goes in column 0 and
			// its editor in column 1.
			editor.Dock = DockStyle.Fill;
			layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
			layout.Controls.Add(editor);
		}

		static void AddButton(FlowLayoutPanel buttons, string text, EventHandler click)
		{
			// The button's Name is its caption, and the tests click buttons by that name.
			var button = new Button { Name = text, Text = text };
			button.Click += click;
			buttons.Controls.Add(button);
		}

		void ShowProfile(ProfileSettings profile)
		{
			_profileName.Text = profile.ProfileName;
			_username.Text = profile.Username;
			_password.Text = profile.Password;
			_projectName.Text = profile.ProjectName;
			_codePlexUrl.Text = profile.CodePlexUrl;
			_releaseName.Text = profile.ReleaseName;
			_releaseDescription.Text = profile.ReleaseDescription;
			// A profile without a date shows today's date with the check box cleared; ReadProfile
			// turns an unchecked picker back into null, so a missing date survives showing and
			// saving.
			_releaseDate.Value = profile.ReleaseDate ?? DateTime.Today;
			_releaseDate.Checked = profile.ReleaseDate.HasValue;
			_releaseStatus.SelectedItem = profile.ReleaseStatus;
			_isDefaultRelease.Checked = profile.IsDefaultRelease;
			_changesetId.Text = profile.ChangesetId;
		}

		ProfileSettings ReadProfile()
		{
			return new ProfileSettings
			{
				ProfileName = _profileName.Text,
				Username = _username.Text,
				Password = _password.Text,
				ProjectName = _projectName.Text,
				CodePlexUrl = _codePlexUrl.Text,
				ReleaseName = _releaseName.Text,
				ReleaseDescription = _releaseDescription.Text,
				ReleaseDate = _releaseDate.Checked ? _releaseDate.Value.Date : (DateTime?)null,
				ReleaseStatus = (ReleaseStatus)_releaseStatus.SelectedItem,
				IsDefaultRelease = _isDefaultRelease.Checked,
				ChangesetId = _changesetId.Text
			};
		}

		/// <summary>Saves the profile shown under its name, replacing a saved one of that name.</summary>
		bool SaveProfile()
		{
			// A profile without a name is not stored; the message label says why, and Publish then
			// does nothing.
			ProfileSettings profile = ReadProfile();
			if (string.IsNullOrEmpty(profile.ProfileName))
			{
				_message.Text = "A profile needs a name to be saved.";
				return false;
			}
			// Names match ignoring case, so saving "FIRST" when "First" exists replaces that entry
			// in its place, and the stored name takes the new spelling.
			int index = _profiles.FindIndex(p => string.Equals(p.ProfileName, profile.ProfileName, StringComparison.InvariantCultureIgnoreCase));
			if (index < 0)
				_profiles.Add(profile);
			else
				_profiles[index] = profile;
			StoreProfiles();
			// This selects the saved entry in the refilled list; a new entry was appended, so it
			// sits at Count - 1. Selecting it raises SelectedIndexChanged, which shows the stored
			// entry.
			_profileList.SelectedIndex = index < 0 ? _profiles.Count - 1 : index;
			_message.Text = "Saved " + profile.ProfileName + ".";
			return true;
		}

		void DeleteProfile()
		{
			if (_profileList.SelectedIndex < 0)
				return;
			// The list box index is used directly on _profiles, which works only because both
			// lists share one order.
			_profiles.RemoveAt(_profileList.SelectedIndex);
			StoreProfiles();
			// The refill in StoreProfiles has cleared the selection, so the editors are emptied to
			// match.
			ShowProfile(ProfileSettings.Empty);
		}

		void StoreProfiles()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(ProfilesFile));
			// File.Create truncates the file, so the whole list is written again each time rather
			// than merged with what is on disk.
			using (var stream = File.Create(ProfilesFile))
				Serializer.Serialize(stream, _profiles.Select(p => { p.Password = Protect(p.Password); return p; }).ToList());
			// This is set on every store, deletes included, so the code that opened the dialog can
			// tell it must reread the profile names.
			NeedReload = true;
			_profileList.Items.Clear();
			_profileList.Items.AddRange(GetAllProfileNames());
		}
	}
}
