/*
 * Models an event reached through a target expression; equality needs both Event and Target to
 * match, while the hash uses only Event.
 */
namespace Reflector.CodeModel.Memory
{
	public class EventReferenceExpression : Expression, IEventReferenceExpression
	{
		public IEventReference Event { get; set; }
		public IExpression Target { get; set; }

		public override int StartIlOffset
		{
			get { return NodeHelper.Earliest(base.StartIlOffset, this.Target); }
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			IEventReferenceExpression other = obj as IEventReferenceExpression;
			return (other != null)
				&& object.Equals(this.Event, other.Event)
				&& object.Equals(this.Target, other.Target);
		}

		public override int GetHashCode()
		{
			return NodeHelper.Hash(this.Event);
		}

		public override string ToString()
		{
			// Event must be set, since its Name is read; Target is handed to NodeHelper.Member as
			// is.
			return NodeHelper.Member(this.Target, this.Event.Name);
		}
	}
}
