/*
 * Declares a list page object that adds nothing to its base.
 */
namespace RalreVia.Rendering.Pages
{
    public class AGPageObjectListAspectsLunar : AGPageObjectList
    {
        public AGPageObjectListAspectsLunar()
        {
        }
    }
}
