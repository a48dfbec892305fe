/*
 * Adds nothing; all behavior is inherited from n_device_scale_ya.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_freshway : n_device_scale_ya
    {
    }
}
