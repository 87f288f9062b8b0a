/*
 * Base class with a Finish flag and overridable Start and Update hooks.
 */
namespace Telnefen.Package.Tool
{
    public abstract class PackageBase
    {

        public bool Finish = false;

        public virtual void Update() { }
        public virtual void Start() { }
    }
}
