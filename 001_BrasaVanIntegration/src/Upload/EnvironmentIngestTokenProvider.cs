using System;

namespace BrasaVan.Integration.Upload
{
    /// <summary>
    /// Resolves the ingest token from the process environment on every call.
    /// </summary>
    public sealed class EnvironmentIngestTokenProvider : IIngestTokenProvider
    {
        private const string VariableName = "BRASAVAN_IFC_INGEST_TOKEN";
        private readonly Func<string> _tokenReader;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentIngestTokenProvider"/> class.
        /// </summary>
        public EnvironmentIngestTokenProvider() : this(() => Environment.GetEnvironmentVariable(
            VariableName,
            EnvironmentVariableTarget.Process)) { }

        /// <summary>
        /// Lets another reader replace the environment lookup. A null reader is rejected so
        /// GetToken never calls a null delegate.
        /// </summary>
        internal EnvironmentIngestTokenProvider(Func<string> tokenReader)
        {
            _tokenReader = tokenReader ?? throw new ArgumentNullException(nameof(tokenReader));
        }

        /// <summary>
        /// Retrieves the ingest token value from the environment variable.
        /// </summary>
        /// <returns>The ingest token value.</returns>
        public string GetToken()
        {
            // Not cached, so each upload sees the current value. The value is null when the
            // variable is unset.
            return _tokenReader();
        }
    }
}
