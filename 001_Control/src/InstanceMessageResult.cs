/*
 * Lists three outcomes: no target found, message posted, or posting failed.
 */
namespace ShallowSeaControl
{
    internal enum InstanceMessageResult
    {
        NoTarget,
        Posted,
        Failed
    }
}
