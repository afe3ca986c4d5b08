/*
 * Module-level attribute that carries an integer version from its constructor. Only one may be
 * applied per module, and it is not inherited.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(int version)
        {
            // Stores the argument in Version, a member declared in another part of this partial
            // class.
            this.Version = version;
        }
    }
}
