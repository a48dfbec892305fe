/*
 * Reuses n_device_scale_vtop without changes.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_thdl:n_device_scale_vtop
    {
    }
}
