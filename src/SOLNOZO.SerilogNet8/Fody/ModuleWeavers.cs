#region

using Costura;

#endregion

    /// <summary>
    ///     Weaver instance
    /// </summary>
    // ReSharper disable once CheckNamespace
    internal class GartaLin_ProcessedByFody
    {
        /// <summary>
        /// Records the Fody and Costura weaver versions for this assembly.
        /// </summary>
        internal const string FodyVersion = "6.9.3.0";
        internal const string Costura = "6.0.0";
    }
