namespace Mitevel.Transposition
{
    /// <summary>
    /// A lasting effect as a status component holds it: the parameters it was applied with and the
    /// routines that tick and remove it. EffectAttributeId names the status component's effect
    /// attribute that counts its stacks, when it has one.
    /// </summary>
    public struct EffectPackage
    {
        public EffectParameterWrapper Parameters { get; }
        public EffectMethodWrapper Methods { get; }
        public string EffectAttributeId { get; }

        /// <summary>
        /// Compared with null, a package is null when it holds nothing, as the default one a
        /// search that found no package returns.
        /// </summary>
        public static bool operator ==(EffectPackage package, object other)
        {
            return other == null ? package.Parameters == null : package.Equals(other);
        }

        public static bool operator !=(EffectPackage package, object other)
        {
            return !(package == other);
        }

        public override bool Equals(object obj)
        {
            return obj is EffectPackage other && other.Parameters == Parameters && other.Methods == Methods && other.EffectAttributeId == EffectAttributeId;
        }

        public override int GetHashCode()
        {
            return Parameters == null ? 0 : Parameters.GetHashCode();
        }

        public EffectPackage(EffectParameterWrapper parameters, EffectMethodWrapper methods, string effectAttributeId = null)
        {
            Parameters = parameters;
            Methods = methods;
            EffectAttributeId = effectAttributeId;
        }
    }
}
