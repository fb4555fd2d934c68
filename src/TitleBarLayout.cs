namespace WinOneShot
{
    /// <summary>
    /// Converts Win32's physical caption inset pair into WinUI's logical left/right pair.
    /// In right-to-left flow the two insets are swapped; other languages keep the
    /// left-to-right mapping.
    /// </summary>
    internal static class TitleBarLayout
    {
        /// <summary>
        /// Example: physical insets (40, -5) in right-to-left flow give (0, 40) after clamping and
        /// swapping.
        /// </summary>
        public static (double FlowLeftInset, double FlowRightInset) GetFlowRelativeInsets(
            double physicalLeftInset,
            double physicalRightInset,
            bool isRightToLeft)
        {
            // Negative insets are clamped to zero so callers never get a negative margin.
            double left = Math.Max(0, physicalLeftInset);
            double right = Math.Max(0, physicalRightInset);

            return isRightToLeft ? (right, left) : (left, right);
        }
    }
}
