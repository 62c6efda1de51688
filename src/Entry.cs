/*
 * Starts the profile background feature by creating one shared ProfileService on first
 * initialization and reusing it afterwards, initializing it before the base class initializes.
 */
using IXVEVO.Omen.Core.Background.Basic;
using IXVEVO.Omen.Core.Common.Extensions;
using Microsoft.Toolkit.Uwp.Notifications;

namespace IXVEVO.Omen.Features.Services.Profiles.Background
{
	public class Entry : BaseEntry
	{
		private static ProfileService service;

		public override bool Initial()
		{
			this.LogInfo("ProfileBg : Profile background initialization.");
			if (service == null)
			{
				service = new ProfileService();
			}

			service.Initial();
			return base.Initial();
		}

		public override bool Dispose()
		{
			// Returns the service's result and does not call the base Dispose.
			return service.Dispose();
		}
	}
}
