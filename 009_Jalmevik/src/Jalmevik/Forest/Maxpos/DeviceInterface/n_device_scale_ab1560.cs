/*
 * Reuses n_device_scale_vtop unchanged under its own class name.
 */
using System.Runtime;
using System.IO.Ports;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_ab1560 : n_device_scale_vtop
    {
        
    }
}
