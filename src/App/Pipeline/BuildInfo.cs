using System;

namespace App.Pipeline
{
    /// <summary>
    /// Holds the build information.
    /// </summary>
    internal static class BuildInfo
    {
        /// <summary>
        /// Represents the version.
        /// </summary>
        private static readonly string version;

        /// <summary>
        /// Represents the labels.
        /// </summary>
        private static readonly string[] labels;

        /// <summary>
        /// Represents the title.
        /// </summary>
        private static string title;

        /// <summary>
        /// Represents the step.
        /// </summary>
        private static readonly int step;

        /// <summary>
        /// Represents the origin.
        /// </summary>
        private static readonly int origin;

        /// <summary>
        /// Represents the release date.
        /// </summary>
        private static readonly DateTime releaseDate;

        /// <summary>Gets the version.</summary>
        /// <returns>A string.</returns>
        public static string Version()
        {
            return version;
        }

        /// <summary>Gets the labels.</summary>
        /// <returns>An array of strings.</returns>
        public static string[] Labels()
        {
            return labels;
        }

        /// <summary>Gets the title.</summary>
        /// <returns>A string.</returns>
        public static string Title()
        {
            return title;
        }

        /// <summary>Sets the title.</summary>
        /// <param name="value">A string.</param>
        public static void Title(string value)
        {
            title = value;
        }

        /// <summary>Gets the step.</summary>
        /// <returns>An int32.</returns>
        public static int Step()
        {
            return step;
        }

        /// <summary>Gets the origin.</summary>
        /// <returns>An int32.</returns>
        public static int Origin()
        {
            return origin;
        }

        /// <summary>Gets the release date.</summary>
        /// <returns>A date.</returns>
        public static DateTime ReleaseDate()
        {
            return releaseDate;
        }

        /// <summary>
        /// Initializes the <see cref="App.Pipeline.BuildInfo"/> static members.
        /// </summary>
        static BuildInfo()
        {
            // The version, title and labels come from the localization string table, so their text
            // can differ from one culture to another.
            version = Localization.StringTable.GetString050();
            // The title goes through its setter instead of straight into the field, because it is
            // the one member that stays writable after start-up.
            Title(Localization.StringTable.GetString051());
            labels = new string[]
            {
                Localization.StringTable.GetString052(),
                Localization.StringTable.GetString053(),
            };
            // Step and origin stay fixed for the whole lifetime of the process. Nothing in this
            // class ever changes them after the static constructor runs.
            step = 1;
            origin = 0;
            // The release date is a constant built into this class. It does not come from the
            // string table, so it is the same in every culture.
            releaseDate = new DateTime(2019, 7, 24);
        }
    }
}
