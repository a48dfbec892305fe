/*
 * Reuses n_device_scale_ya unchanged.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_freshway : n_device_scale_ya
    {
    }
}
