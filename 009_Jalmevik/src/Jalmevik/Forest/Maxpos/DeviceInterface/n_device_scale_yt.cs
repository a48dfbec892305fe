/*
 * Uses the base serial frame reader. GetConfig returns true for every item, so the AutoRead reader
 * always starts on Open.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// 友电电子秤
    /// </summary>
    public class n_device_scale_yt : n_device_scale_comm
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
