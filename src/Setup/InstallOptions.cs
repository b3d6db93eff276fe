namespace ChiliSetup
{
    /// <summary>The choices the install works from.</summary>
    public sealed class InstallOptions
    {
        /// <summary>
        /// Both stay null until assigned.
        /// </summary>
        public string Dir, Disc;
        /// <summary>
        /// Every flag defaults on; callers only clear what they skip.
        /// </summary>
        public bool HdLoading = true, Desktop = true, StartMenu = true, Launch = true;
    }
}
