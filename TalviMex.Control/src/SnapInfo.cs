using System;

namespace TalviMex.Control
{
    /// <summary>
    /// Contains filtering info on connectivity between two primitives for resulting in a <see cref="SnapType"/>.
    /// </summary>
    /// <param name="From"><see cref="Primitive"/> to connect from.</param>
    /// <param name="To"><see cref="Primitive"/> to connect to.</param>
    /// <param name="Type"><see cref="SnapType"/> resulting from connecting <paramref name="From"/> and <paramref name="To"/> <see cref="Primitive"/>s.</param>
    public class SnapInfo
    {
        /// <summary>
        /// The <see cref="Primitive"/> to connect from.
        /// </summary>
        public Primitive From
        {
            // Setters are public, so an entry can be changed after construction.
            get;
            set;
        }

        /// <summary>
        /// The <see cref="Primitive"/> to connect to.
        /// </summary>
        public Primitive To
        {
            get;
            set;
        }

        /// <summary>
        /// The <see cref="SnapType"/> resulting from connecting <see cref="From"/> and <see cref="To"/> <see cref="Primitive"/>s.
        /// </summary>
        public SnapType Type
        {
            get;
            set;
        }

        /// <summary>
        /// Parameters share the property names, so each assignment needs the this qualifier;
        /// without it the parameter would be assigned to itself and the property left at its
        /// default. No null check is made, so a null From or To is stored as given.
        /// </summary>
        public SnapInfo(Primitive From, Primitive To, SnapType Type)
        {
            this.From = From;
            this.To = To;
            this.Type = Type;
        }
    }
}
