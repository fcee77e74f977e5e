/*
 * Declares nine resize handle positions, plus None, and Start, Center and End snap flags that
 * combine as powers of two.
 */
using System;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;

namespace TalviMex.Control
{
	public enum SizeType
	{
		None,
		TopLeft,
		Top,
		TopRight,
		Left,
		Right,
		BottomLeft,
		Bottom,
		BottomRight
	}

	[Flags]
	public enum SnapType
	{
		None = 0,
		Start = 1,
		Center = 2,
		End = 4
	}

}
