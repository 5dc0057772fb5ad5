/*
 * Represents removal of a listener from an event, with equality and hashing over the event
 * reference and the listener expression. Its start offset prefers the listener's offset and falls
 * back to the statement's own.
 */
using System;

namespace Reflector.CodeModel.Memory
{
    public class RemoveEventStatement : Statement, IRemoveEventStatement, IStatement, IHasIlOffset
    {
        private IEventReferenceExpression eventExpression;
        private IExpression listener;

        public override bool Equals(object obj) {
            // tackle obvious comparison
            if (object.ReferenceEquals(this, obj))
                return true;

            // type must match
            IRemoveEventStatement other = obj as IRemoveEventStatement;
            // Objects of other types and null are unequal. Event and Listener are dereferenced and
            // must be set on this instance.
            if (other == null)
                return false;

            // compare event
            if (!this.Event.Equals(other.Event))
                return false;

            // compare listener
            if (!this.Listener.Equals(other.Listener))
                return false;

            return true;
        }

        public override int GetHashCode() {
            int basicHash = this.Event.GetHashCode();
            return basicHash + this.Listener.GetHashCode();
        }

        public IEventReferenceExpression Event {
            get {
                return eventExpression;
            }
            set {
                eventExpression = value;
            }
        }


        public IExpression Listener {
            get {
                return listener;
            }
            set {
                listener = value;
            }
        }


        public override int StartIlOffset {
            get {
                int startIlOffset = listener.StartIlOffset;
                // A non-negative listener offset wins: a listener at 8 gives 8, while a listener
                // at -1 falls back to base.StartIlOffset. The listener must not be null here.
                if (startIlOffset >= 0) {
                    return startIlOffset;
                }
                return base.StartIlOffset;
            }
        }
    }
}
