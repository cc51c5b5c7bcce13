namespace FarmingTools.Core
{
    /// <summary>
    /// How seeds are spaced on the field lattice. Dense is the tight triangular
    /// lattice; Rows is the roomier grid.
    /// </summary>
    public enum SowPattern
    {
        Dense,
        Rows,
        /// <summary>
        /// FieldLattice maps Off to Dense, so Off must be checked before a lattice is built.
        /// </summary>
        Off,
    }
}
