/*
 * Uses the base frame reader. GetConfig answers true for every item, so AutoRead is always on and
 * Open always starts the reader.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_std : n_device_scale_comm
    {
        protected override bool GetConfig(string as_item)
        {
            var lb_ret = false;
            switch (as_item)
            {
                case "AutoRead":
                    lb_ret = true;
                    break;
                default:
                    lb_ret = true;
                    break;
            }
            return lb_ret;
        }
    }
}
