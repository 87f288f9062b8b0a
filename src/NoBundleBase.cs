/*
 * Base for packaging steps that build no asset bundles: Work sets Status to Working, and the
 * protected End sets it to Finish.
 */
using Telnefen.Package;
using Telnefen.Package.Service;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package
{
    public abstract class NoBundleBase
    {
        public PackageStatus Status = PackageStatus.None;

        public virtual void Work()
        {
            Status = PackageStatus.Working;
        }

        protected void End()
        {
            Status = PackageStatus.Finish;
        }
    }
}
