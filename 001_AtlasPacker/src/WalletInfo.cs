namespace AtlasPacker
{
    /// <summary>
    /// One donation wallet of the update info.
    /// </summary>
    public struct WalletInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
