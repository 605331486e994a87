/*
 * Declares the automation interface for solution builds as an embedded COM interface that extends
 * EnvDTE.SolutionBuild, so single-project build and publish calls and their last result values are
 * reached by dispatch ID.
 */
using System.Runtime.InteropServices;

#pragma warning disable 0108

namespace EnvDTE80
{
	/// <summary>
	/// ComImport with TypeIdentifier makes this a local copy matched to the COM type by its Guid,
	/// so the Guid must stay unchanged.
	/// </summary>
	[ComImport]
	[Guid("C2516E4B-5D69-459D-B539-C95A71C4FA3D")]
	[TypeIdentifier]
	public interface SolutionBuild2 : EnvDTE.SolutionBuild
	{
		int LastBuildInfo
		{
			[DispId(6)]
			get;
		}

		[DispId(14)]
		void BuildProject([MarshalAs(UnmanagedType.BStr)] string SolutionConfiguration, [MarshalAs(UnmanagedType.BStr)] string ProjectUniqueName, [Optional, DefaultParameterValue(false)] bool WaitForBuildToFinish);

		[DispId(101)]
		void PublishProject([MarshalAs(UnmanagedType.BStr)] string SolutionConfiguration, [MarshalAs(UnmanagedType.BStr)] string ProjectUniqueName, [Optional, DefaultParameterValue(false)] bool WaitForPublishToFinish);

		int LastPublishInfo
		{
			[DispId(102)]
			get;
		}
	}
}
