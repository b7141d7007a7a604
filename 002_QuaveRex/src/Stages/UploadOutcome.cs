namespace QuaveRex.Stages
{
    /// <summary>What an upload of one stage's batches came to.</summary>
    internal class UploadOutcome
    {
        /// <summary>False when the API rejected any batch.</summary>
        public bool Succeeded { get; set; }

        /// <summary>Rows the API confirmed.</summary>
        public int TotalRecords { get; set; }
    }
}
