using System;

namespace Bradevex
{
    // Whether this copy runs as a Store package, which hands updates and startup to the Store.
    static class AppPackage
    {
        private static bool? packaged;

        /// <summary>True only when the process has a Store package identity.</summary>
        public static bool Packaged
        {
            get
            {
                // The identity cannot change while the process runs, so it is asked once.
                if (packaged == null) packaged = Ask();
                return packaged.Value;
            }
        }

        private static bool Ask()
        {
            int len = 0;
            // With no buffer, a packaged process answers "insufficient buffer" (122) and an
            // unpackaged one APPMODEL_ERROR_NO_PACKAGE.
            try { return Native.GetCurrentPackageFullName(ref len, null) != Native.APPMODEL_ERROR_NO_PACKAGE; }
            // Windows before 8 has no such call, and no packages either.
            catch (EntryPointNotFoundException) { return false; }
        }
    }
}
