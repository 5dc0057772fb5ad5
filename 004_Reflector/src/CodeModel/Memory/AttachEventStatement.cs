/*
 * Statement node that subscribes a listener to an event and prints as "Event += Listener;"
 * followed by a newline. Two statements are equal only when both parts are equal.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public class AttachEventStatement : Statement, IAttachEventStatement
	{
		public IEventReferenceExpression Event { get; set; }
		public IExpression Listener { get; set; }

		public override int StartIlOffset
		{
			// Both the event and the listener subexpressions take part in finding the start
			// offset, along with the node's own.
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Event, this.Listener); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IAttachEventStatement other = obj as IAttachEventStatement;
			return (other != null)
				&& object.Equals(this.Event, other.Event)
				&& object.Equals(this.Listener, other.Listener);
		}

		public override int GetHashCode()
		{
			// The hash uses only Event. Statements that differ only in Listener share a hash, and
			// Equals still tells them apart.
			return NodeHelper.Hash(this.Event);
		}

		public override string ToString()
		{
			return this.Event + " += " + this.Listener + ";" + Environment.NewLine;
		}
	}
}
