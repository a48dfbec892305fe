/*
 * Scale type that adds nothing to n_device_scale, so it behaves exactly like it.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface;


public class n_device_scale_ytai : n_device_scale
{
}
