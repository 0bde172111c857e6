using System;

namespace CyreNia.Updates
{
    /// <summary>How the check ended, so the caller can say so — or not say so.</summary>
    public sealed class UpdateCheckResult
    {
        private UpdateCheckResult(
            UpdateCheckKind kind, UpdateManifest manifest, string problem,
            byte[] manifestBytes, string signature)
        {
            Kind = kind;
            Manifest = manifest;
            Problem = problem;
            ManifestBytes = manifestBytes;
            Signature = signature;
        }

        public UpdateCheckKind Kind { get; private set; }

        /// <summary>The verified release. Null when <see cref="Kind"/> is Failed.</summary>
        public UpdateManifest Manifest { get; private set; }

        /// <summary>Why nothing could be checked, for the button's tooltip. Null otherwise.</summary>
        public string Problem { get; private set; }

        /// <summary>
        /// The exact bytes that verified, so a download can check the saved manifest rather
        /// than trusting the copy of it that is on screen.
        /// </summary>
        public byte[] ManifestBytes { get; private set; }

        public string Signature { get; private set; }

        public static UpdateCheckResult Failed(string problem)
        {
            // A failed result carries no manifest, bytes or signature, only the problem.
            return new UpdateCheckResult(UpdateCheckKind.Failed, null, problem, null, null);
        }

        public static UpdateCheckResult Of(
            UpdateManifest manifest, Version current, byte[] bytes, string signature)
        {
            // With no current version the result is never Available, and an equal version is
            // UpToDate.
            var kind = current is not null && manifest.Version > current
                ? UpdateCheckKind.Available : UpdateCheckKind.UpToDate;

            return new UpdateCheckResult(kind, manifest, null, bytes, signature);
        }
    }
}
