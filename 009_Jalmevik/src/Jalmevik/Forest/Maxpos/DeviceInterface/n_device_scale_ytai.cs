/*
 * Derives directly from n_device_scale and adds nothing.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_ytai : n_device_scale
    {
        public n_device_scale_ytai()
        {
        }
    }
}
