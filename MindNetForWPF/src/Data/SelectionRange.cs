/*
 * Holds a Start–End pair with selection and normal background colors and a DarkSkin flag. The
 * default and copy constructors supply defaults, and Clone returns a separate instance through the
 * copy constructor.
 */
using MindNetForWPF.Data.Behaviors;
using System;
using System.Windows.Media;

namespace MindNetForWPF.Data
{
    public class SelectionRange : ISelectionRange, ICloneable
    {
        /// <summary>
        /// Stores start and end as given; the code checks neither their order nor their range.
        /// </summary>
        public SelectionRange(int start, int end) : this()
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Chains to the default constructor first, so a null source yields the defaults instead of
        /// throwing.
        /// </summary>
        public SelectionRange(SelectionRange copyThis) : this()
        {
            if (copyThis == null) return;
            this.Start = copyThis.Start;
            this.End = copyThis.End;
            this.SelectionBackground = copyThis.SelectionBackground;
            this.NormalBackground = copyThis.NormalBackground;
            this.DarkSkin = copyThis.DarkSkin;
        }

        public SelectionRange()
        {
            // Both ends default to 1, and both colors to the default Color value.
            _Start = _End = 1;
            this.SelectionBackground = new Color();
            this.NormalBackground = new Color();
            this.DarkSkin = false;
        }

        private int _Start;
        public int Start
        {
            get { return _Start; }
            // The private setters make Start and End fixed after construction; only the two colors
            // remain settable.
            private set
            {
                if (_Start != value)
                {
                    _Start = value;
                }
            }
        }

        private int _End;
        public int End
        {
            get { return _End; }
            private set
            {
                if (_End != value)
                {
                    _End = value;
                }
            }
        }

        public bool DarkSkin { get; private set; }

        public Color SelectionBackground { get; set; }

        public Color NormalBackground { get; set; }

        /// <summary>
        /// Because Color is a struct, the clone's colors are separate values, and changing them
        /// does not affect the original.
        /// </summary>
        public object Clone()
        {
            return new SelectionRange(this);
        }
    }
}
