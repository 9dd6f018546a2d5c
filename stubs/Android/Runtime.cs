// Stand-in for Android.Runtime (Mono.Android's binding runtime): only what the code names.
namespace Android.Runtime
{
    /// <summary>Who owns a Java handle passed to a bound constructor.</summary>
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}
