namespace Launcher.Core.Instances
{
    // Accent-color keys rendered into CSS variables by the UI layer.
    public static class InstanceColors
    {
        public static readonly string[] Palette =
            { "green", "blue", "purple", "orange", "red", "pink" };

        /// <summary>
        /// Abs folds negatives in: index -7 gives 7 % 6 = 1, "blue".
        /// </summary>
        public static string ForIndex(int index) => Palette[System.Math.Abs(index) % Palette.Length];
    }
}
