// Stands in for Unity FrameCapturer's native fcAPI (here under UTJ.FrameCapturer, beside
// EncoderBase in src): no encoder is native here and nothing is written, so there is no pending
// asynchronous delete to wait for.
namespace UTJ.FrameCapturer
{
    public static class fcAPI
    {
        public static void fcWaitAsyncDelete()
        {
        }
    }
}
