namespace CyreNia.Generate
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class ModelUpload
    {
        public ModelUpload( string fileId, bool isImage, bool inContainer = true )
        {
            FileId = fileId;
            IsImage = isImage;

            // Anything that is not an image always goes to the container.
            InContainer = inContainer || !isImage;
        }

        public string FileId { get; private set; }
        public bool IsImage { get; private set; }
        public bool InContainer { get; private set; }
    }
    public sealed class ModelTurn
    {
        public ModelTurn()
        {
            Usage = new ModelUsage();
            OutputFileIds = new List< string >();
            // File names are matched ignoring case, so names differing only in case share one
            // entry.
            Files = new Dictionary< string, byte[] >( StringComparer.OrdinalIgnoreCase );
        }

        public string ReplyText { get; set; }
        public byte[] CsvBytes { get; set; }
        public string CsvName { get; set; }
        public byte[] ScriptBytes { get; set; }
        public byte[] TraceBytes { get; set; }
        public IDictionary< string, byte[] > Files { get; private set; }
        public IList< string > OutputFileIds { get; private set; }
        public string ContainerId { get; set; }
        public DateTimeOffset? ContainerExpiresAt { get; set; }
        public string StopReason { get; set; }
        public string Model { get; set; }
        public int CodeRuns { get; set; }
        public int ToolCalls { get; set; }
        public ModelUsage Usage { get; private set; }
        public TimeSpan Elapsed { get; set; }
        public object Conversation { get; set; }
    }
    public sealed class ModelUsage
    {
        // Calls added one by one are priced per call against a per-model table; totals with
        // no calls added that way are priced by token counts at one blended rate. ByCall is
        // the switch between the two, chosen by whether anything was added by call at all.
        private readonly List< string > models = new List< string >();
        
        public long InputTokens { get; set; }
        public long OutputTokens { get; set; }
        public long CacheReadTokens { get; set; }
        public long CacheWriteTokens { get; set; }
        public int PricedCalls { get; private set; }
        public int UnpricedCalls { get; private set; }
        public double PricedInputUsd { get; private set; }
        public double PricedOutputUsd { get; private set; }
        public IList< string > Models { get { return models.AsReadOnly(); } }
        /// <summary>
        /// This turns true once AddCall has run here or in any merged usage. From then on the
        /// per-million rates passed to the cost methods are ignored.
        /// </summary>
        public bool ByCall { get { return ( PricedCalls + UnpricedCalls ) > 0; } }

        public void AddCall( string model, long input, long output, long cacheRead, long cacheWrite )
        {
            // Tokens are counted before the price lookup, so calls to unknown models still show up
            // in the totals.
            InputTokens += input;
            OutputTokens += output;
            CacheReadTokens += cacheRead;
            CacheWriteTokens += cacheWrite;
            NoteModel( model );

            AiModel priced = AiModels.Find( model );

            if( priced == null )
            {
                UnpricedCalls++;
                return;
            }

            double inputUsd;
            double outputUsd;
            // Price takes cache write before cache read, which is not the order AddCall receives
            // them in.
            priced.Price( input, cacheWrite, cacheRead, output, out inputUsd, out outputUsd );
            PricedInputUsd += inputUsd;
            PricedOutputUsd += outputUsd;
            PricedCalls++;
        }

        public void Add( ModelUsage other )
        {
            // Merging null leaves this usage unchanged.
            if( other == null )
                return;

            InputTokens += other.InputTokens;
            OutputTokens += other.OutputTokens;
            CacheReadTokens += other.CacheReadTokens;
            CacheWriteTokens += other.CacheWriteTokens;
            PricedCalls += other.PricedCalls;
            UnpricedCalls += other.UnpricedCalls;
            PricedInputUsd += other.PricedInputUsd;
            PricedOutputUsd += other.PricedOutputUsd;

            foreach( string each in other.models )
                NoteModel( each );
        }

        private void NoteModel( string model )
        {
            // Models are kept once each, ignoring case, under the first spelling seen. Null or
            // blank names are skipped.
            if( string.IsNullOrWhiteSpace(model) || models.Contains(model, StringComparer.OrdinalIgnoreCase ) )
                return;

            models.Add( model );
        }

        public double InputCostUsd( double inputPerMillion, double cacheReadFactor = 0.10 )
        {
            // Cost of reading the prompt - the plain input, plus anything newly written to the
            // prompt cache, plus anything read back out of it.
            if (ByCall)
            {
                if (UnpricedCalls <= 0)
                    return PricedInputUsd;

                // Once an unpriced call is included there is no true total, so return NaN.
                return double.NaN;
            }
            // Cache writes cost 1.25 times the input rate and cache reads cost cacheReadFactor
            // times it. For example, 1,000,000 input, 200,000 written and 500,000 read at 3 per
            // million gives (1,000,000 + 250,000 + 50,000) * 3 / 1,000,000 = 3.9.
            return ( InputTokens + ( CacheWriteTokens * 1.25 ) + ( CacheReadTokens * cacheReadFactor ) ) * inputPerMillion / 1_000_000.0;
        }

        public double OutputCostUsd( double outputPerMillion )
        {
            if (ByCall)
            {
                if (UnpricedCalls <= 0)
                    return PricedOutputUsd;

                // Once an unpriced call is included there is no true total, so return NaN.
                return double.NaN;
            }
            
            return OutputTokens * outputPerMillion / 1_000_000.0;
        }

        public string ModelText( string otherwise )
        {
            // Two models give "a + b". With none noted, the caller's fallback is returned.
            return ( models.Count > 0 ) ? string.Join( " + ", models ) : otherwise;
        }

        public double CostUsd( double inputPerMillion, double outputPerMillion, double cacheReadFactor = 0.10 )
        {
            // If either half is NaN because of an unpriced call, the sum is NaN too.
            return InputCostUsd( inputPerMillion, cacheReadFactor ) + OutputCostUsd( outputPerMillion );
        }
    }
}
