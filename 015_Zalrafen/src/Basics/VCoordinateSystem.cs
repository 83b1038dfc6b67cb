namespace Zalrafen.Basics
{
    /// <summary>
    /// Coordinate system types.
    /// </summary>
    /// <remarks>
    /// <para>A coordinate system allows to describe an absolute location in a space, using
    /// three coordinates: X, Y and Z. Based on the origin, and the main axis orientation, it
    /// might be a <b>Left Handed</b> (D3D any many CAD systems use this one) or a <b>Right Handed</b>
    /// coordinate system (OpenGL and Zalrafen).
    /// </para>
    /// <para>
    /// A coordinate is Left Handed if it is when the hand has the thumb up, an extended index
    /// finger and the middle finger are bent at a right angle. If it can be positioned so that the
    /// index finger points to the top of the monitor screen and the middle finger points to the right,
    /// the system is left-handed.
    /// </para>
    /// </remarks>
    public enum VCoordinateSystem
    {
        /// <summary>
        /// When the thumb is up, the index finger extended, the middle 
        /// finger bent at a right angle, the hand can be positioned so 
        /// that the index finger points to the top of the monitor screen 
        /// and the middle finger points to the right.
        /// </summary>
        RightHanded,
        /// <summary>
        /// When the thumb is up, the index finger extended, the middle 
        /// finger bent at a right angle, the hand can be positioned so 
        /// that the index finger points to the top of the monitor screen 
        /// and the middle finger points to the left.
        /// </summary>
        LeftHanded
	}
}
