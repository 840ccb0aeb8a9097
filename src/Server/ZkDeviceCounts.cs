namespace LanleTor.Server
{
    /// <summary>
    /// Table counts the terminal reported in answer to the count queries.
    /// </summary>
    class ZkDeviceCounts
    {
        internal int Users { get; set; }

        internal int UserPictures { get; set; }

        internal int BioPhotos { get; set; }

        internal int BioData { get; set; }

        internal void Clear()
        {
            this.Users = 0;
            this.UserPictures = 0;
            this.BioPhotos = 0;
            this.BioData = 0;
        }
    }
}
