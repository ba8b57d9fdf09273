/*
 * Immutable pair of a success flag and a message, set once by the constructor.
 */
namespace ShallowSeaControl {
    internal sealed class BridgeResult {
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public BridgeResult(bool success, string message) {
            Success = success;
            Message = message;
        }
    }
}
