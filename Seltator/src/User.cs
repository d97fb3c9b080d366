namespace Seltator
{
    using System;
    using Seltator.Properties;

    /// <summary>
    /// A login to the LCA service: its access token and when the token expires. Save and Load keep
    /// both in the user settings.
    /// </summary>
    public class User
    {
        public string Token { get; set; }

        public DateTime ExpiredDateTime { get; set; }

        public void Save()
        {
            Settings.Default.key = this.Token;
            Settings.Default.expired = this.ExpiredDateTime;
            Settings.Default.Save();
        }

        public void Load()
        {
            this.Token = Settings.Default.key;
            this.ExpiredDateTime = Settings.Default.expired;
        }
    }
}
