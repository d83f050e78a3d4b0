/*
 * Base result type: a validity flag plus an error message.
 */
namespace IxdeRo.Mobile.Core.Model
{
    public class ValidationModel
    {
        public bool Valid { get; set; }

        public string Error { get; set; }
    }
}
