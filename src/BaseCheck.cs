/*
 * Abstract base for a check step whose Check does nothing unless overridden; TEMP is a shared temp
 * path fragment.
 */
using UnityEditor;
using Telnefen.Package.Tool;
using Telnefen.DIY;
namespace Telnefen.Package
{
    public abstract class BaseCheck
    {
        public static string TEMP = "/Temp/";
        public bool Success = true;//调用Check方法之前，先将Success变量设为true，Check方法要么正确执行，要么将Success设为false
        public virtual void Check() 
        { 
            
        }
    }
}
