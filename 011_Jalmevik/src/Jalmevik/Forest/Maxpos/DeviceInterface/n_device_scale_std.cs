/*
 * Overrides GetConfig to return true for every item, matching what the inherited GetConfig already
 * returns.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_std : n_device_scale_comm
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
}
