/*
 * Command item that, when executed, records a "ForumLink" feature use and opens the forum address
 * through Process.Start.
 */
using System;
using System.Diagnostics;
using Reflector.Images;
using Reflector.NS056;

namespace Reflector.NS057 {

	internal class ForumLink : CommandItem {

		public ForumLink(IServiceProvider serviceProvider) : base(serviceProvider, "ForumLink") {
		}

		internal override void OnCommandExecuted(object sender, EventArgs e) {
			UsageTracker.TrackFeature("ForumLink");
			Process.Start("http://www.forum.example/forum");
		}
	}
}
