/*
 * Uses the base serial frame reader unchanged. Because GetConfig returns true for every item, the
 * AutoRead background reader always starts when the port opens.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// 友电电子秤
    /// </summary>
    public class n_device_scale_os2x : n_device_scale_comm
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
