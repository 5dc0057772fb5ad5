/*
 * Stores a display name and a value as two strings, stored and parsed in the form "left|right";
 * ToString shows only the left part.
 */
using System;

namespace Reflector.OpenWith
{
    class NamePair
    {
        // Fields
        private string rightPart;
        private string leftPart;

        // Methods
        public NamePair()
        {
        }

        public NamePair(string text)
        {
            // The text must contain at least one '|' or indexing the second part throws. Anything
            // after a second '|' is ignored, so "a|b|c" gives left "a" and right "b".
            string[] strArray = text.Split(new char[] { '|' });
            this.SetLeftPart(strArray[0]);
            this.SetRightPart(strArray[1]);
        }

        public string GetLeftPart()
        {
            return this.leftPart;
        }

        public void SetLeftPart(string value)
        {
            this.leftPart = value;
        }

        public string GetRightPart()
        {
            return this.rightPart;
        }

        public void SetRightPart(string value)
        {
            this.rightPart = value;
        }

        public string ToDelimitedString()
        {
            // A right part containing '|' would not split back into the same pair through the
            // string constructor.
            return (this.GetLeftPart() + "|" + this.GetRightPart());
        }

        public override string ToString()
        {
            return this.GetLeftPart();
        }
    }
}
