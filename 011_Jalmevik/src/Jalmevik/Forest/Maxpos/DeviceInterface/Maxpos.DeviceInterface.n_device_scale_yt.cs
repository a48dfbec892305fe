/*
 * Serial scale whose GetConfig answers true for every item, "AutoRead" included.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface;

public class n_device_scale_yt : n_device_scale_comm
{
    protected override bool GetConfig(string as_item)
    {
        bool lb_return = false;
        switch (as_item)
        {
            case "AutoRead":
                break;
        }
        lb_return = true;
        return lb_return;
    }
}
