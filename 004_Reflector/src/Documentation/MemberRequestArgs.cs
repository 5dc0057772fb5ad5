using System;

namespace Reflector.Documentation
{
	/// <summary>
	/// A member link in the documentation pane was followed: the documentation id it names.
	/// </summary>
	internal class MemberRequestArgs : EventArgs
	{
		private string memberId;

		public MemberRequestArgs(string memberId)
		{
			this.memberId = memberId;
		}

		public string GetMemberId()
		{
			return this.memberId;
		}
	}
}
