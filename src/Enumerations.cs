/*
 * Nested enums whose integer values AppContext stores in settings; ViewLayout names also appear
 * lowercased in web-view URLs.
 */
namespace IxdeRo.Mobile.Core
{
    public class Enumerations
    {
        public enum PrismMode
        {
            PrismWithoutSpan = 1,
            PrismWithSpan = 2,
            NotApplicable = 3
        }
        
        public enum ViewLayout
        {
            Vertical = 0,
            Horizontal = 1
        }               
    }
}
