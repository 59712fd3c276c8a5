namespace CameraCull
{
    /// <summary>
    /// Reticle presets. The config stores a style by name, so this order only sets the order of
    /// the Configuration Manager dropdown. CrossDot is also what an unknown value draws.
    /// </summary>
    public enum CrosshairStyle
    {
        Dot,
        Cross,
        CrossDot,
        Circle,
        Precision,
        Bow,
        Diamond,
        Chevron,
        Brackets,
        Holographic,
        Starburst,
        CustomImage,
        Classic
    }
}
