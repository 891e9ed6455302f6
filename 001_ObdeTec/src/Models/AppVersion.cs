/*
 * Carries an app's identifier, version and bundle version as plain strings.
 */
namespace ObdeTec.Models
{
    using WelretraCommon;
    using System;

    public class AppVersion
    {
        public string AppID;
        public string Version;
        public string BundleVersion;
    }
}
