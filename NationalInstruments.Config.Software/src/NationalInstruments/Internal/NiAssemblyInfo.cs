namespace NationalInstruments.Internal {
    internal static class NiAssemblyInfo {
        public const string Version = "13.0.0.49153";
        internal static readonly System.DateTime ExpireDate = new System.DateTime(2013, 5, 15);
        internal static readonly System.DateTime StartDate = new System.DateTime(2013, 1, 15);
        
        public static bool IsBetaExpired() {
            System.DateTime d = System.DateTime.Now;
            return d >= ExpireDate || d < StartDate;
        }
    }
}
