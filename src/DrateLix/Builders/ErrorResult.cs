/*
 * Immutable pair of an error flag and its description; NoError holds false with a null description
 * for success.
 */
namespace DrateLix.Builders
{
    public readonly struct ErrorResult
    {
        public readonly bool error;
        public readonly string errorDescription;
        
        public ErrorResult(bool error, string errorDescription)
        {
            this.error = error;
            this.errorDescription = errorDescription;
        }
        
        public static ErrorResult NoError = new ErrorResult(false, null);
    }
}
