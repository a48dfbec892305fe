/*
 * Factory and base type for recognition devices. GetDevice maps a name to a subclass, creates it
 * by reflection in the executing assembly, and returns a plain n_device_aiface when the name is
 * unknown or creation fails, so callers get an object rather than null. The base service methods
 * do nothing.
 */
using System;
using System.Runtime;
using System.IO.Ports;
using System.Runtime.Remoting;
using System.Runtime.CompilerServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_aiface
    {
        public bool IsRunning = false;
        public static n_device_aiface GetDevice(string devname)
        {
            n_device_aiface dev = new n_device_aiface();
            string as_device_type = string.Empty;
            ObjectHandle handle = null;
            // Upper-cased but not trimmed, unlike the scale factory, so a name with surrounding
            // spaces gets the plain base object.
            switch (devname.ToUpper())
            {
                case "元芒数字":
                    as_device_type = "n_device_aiface_ym";
                    break;
                case "佰伦斯AI":
                    as_device_type = "n_device_aiface_bls";
                    break;
                default:
                    break;
            }
            if (as_device_type != string.Empty)
            {
                try
                {
                    handle = Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos.DeviceInterface." + as_device_type.ToLower());
                    var obj_dev = handle.Unwrap();
                    if (obj_dev is n_device_aiface)
                    {
                        dev = obj_dev as n_device_aiface;
                    }
                }
                catch
                {

                }
            }
            return dev ?? new n_device_aiface();
        }

        public virtual void StartService()
        {
        }
        public virtual void PauseService()
        {
        }
        public virtual void AutoDetect(g.xdic rs, bool ok)
        {
        }
    }
}
