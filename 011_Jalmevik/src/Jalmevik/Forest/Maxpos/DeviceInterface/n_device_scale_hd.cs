/*
 * Only an empty constructor; all behavior comes from n_device_scale_vtop.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_hd : n_device_scale_vtop
    {
        public n_device_scale_hd()
        {
        }
    }
}
