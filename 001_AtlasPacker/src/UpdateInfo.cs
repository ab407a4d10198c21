/*
 * Carries update data: donation entries, version text, what's-new text and a validity flag.
 */
using System;

namespace AtlasPacker
{
    public struct UpdateInfo
    {
        public WalletInfo[] DonateInfo;
        public string Version;
        public string WhatsNew;
        public bool isValid;
    }
}
