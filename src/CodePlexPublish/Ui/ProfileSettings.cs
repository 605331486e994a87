/*
 * Holds one publishing profile as a value type: credentials, project, server URL, release details
 * and changeset. Equality compares every field by value, the hash code mixes the same fields, and
 * the static constructor fills the shared Empty instance with empty strings, no date and Planning
 * status.
 */
using System;
using CodePlex.WebServices.Client;

namespace VSCPPublishPlugin.Ui
{
	public struct ProfileSettings
	{
		#region Properties

		/// <summary>
		/// Gets the empty instance.
		/// </summary>
		public static ProfileSettings Empty;

		#endregion

		public string ProfileName;
		public string Username;
		public string Password;
		public string ProjectName;

		public string CodePlexUrl;

		public string ReleaseName;
		public string ReleaseDescription;
		public DateTime? ReleaseDate;
		public ReleaseStatus ReleaseStatus;
		public bool IsDefaultRelease;

		public string ChangesetId;

		public override bool Equals(object obj)
		{
			// A null argument cannot equal a struct, and the exact type check rejects any other
			// boxed type before the cast.
			if (ReferenceEquals(null, obj)) return false;
			if (obj.GetType() != typeof(ProfileSettings)) return false;
			return Equals((ProfileSettings)obj);
		}

		public bool Equals(ProfileSettings other)
		{
			// Static object.Equals handles null strings on either side and otherwise compares
			// string values.
			return
				Equals(other.ProfileName, ProfileName) &&
				Equals(other.Username, Username) &&
				Equals(other.Password, Password) &&
				Equals(other.ProjectName, ProjectName) &&
				Equals(other.CodePlexUrl, CodePlexUrl) &&
				Equals(other.ReleaseName, ReleaseName) &&
				Equals(other.ReleaseDescription, ReleaseDescription) &&
				other.ReleaseDate.Equals(ReleaseDate) &&
				other.ReleaseStatus == ReleaseStatus &&
				other.IsDefaultRelease.Equals(IsDefaultRelease) &&
				Equals(other.ChangesetId, ChangesetId);
		}

		public override int GetHashCode()
		{
			// Repeated multiplication by 397 can overflow, and unchecked makes it wrap instead of
			// throwing.
			unchecked
			{
				// Null strings add zero, so two nulls hash alike, matching Equals, which treats
				// two nulls as equal.
				int result = ProfileName != null ? ProfileName.GetHashCode() : 0;
				result = result * 397 ^ (Username != null ? Username.GetHashCode() : 0);
				result = result * 397 ^ (Password != null ? Password.GetHashCode() : 0);
				result = result * 397 ^ (ProjectName != null ? ProjectName.GetHashCode() : 0);
				result = result * 397 ^ (CodePlexUrl != null ? CodePlexUrl.GetHashCode() : 0);
				result = result * 397 ^ (ReleaseName != null ? ReleaseName.GetHashCode() : 0);
				result = result * 397 ^ (ReleaseDescription != null ? ReleaseDescription.GetHashCode() : 0);
				result = result * 397 ^ ReleaseDate.GetHashCode();
				result = result * 397 ^ ReleaseStatus.GetHashCode();
				result = result * 397 ^ IsDefaultRelease.GetHashCode();
				result = result * 397 ^ (ChangesetId != null ? ChangesetId.GetHashCode() : 0);
				return result;
			}
		}

		public static bool operator ==(ProfileSettings left, ProfileSettings right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(ProfileSettings left, ProfileSettings right)
		{
			return !left.Equals(right);
		}
		/// <summary>
		/// Empty uses empty strings rather than nulls, so default(ProfileSettings) does not equal
		/// Empty.
		/// </summary>
		static ProfileSettings()
		{
			Empty.ProfileName = "";
			Empty.Username = "";
			Empty.Password = "";
			Empty.ProjectName = "";
			Empty.CodePlexUrl = "";
			Empty.ReleaseName = "";
			Empty.ReleaseDescription = "";
			Empty.ReleaseDate = null;
			Empty.IsDefaultRelease = false;
			Empty.ChangesetId = "";
			Empty.ReleaseStatus = ReleaseStatus.Planning;
		}
	}
}
