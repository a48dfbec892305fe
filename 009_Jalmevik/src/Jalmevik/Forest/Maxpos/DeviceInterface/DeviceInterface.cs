/*
 * Defines a callback shape carrying two ints, a double weight and two strings.
 */
namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public delegate void TOnShowWeight(int stable, int keyvalue, double weight, string sunit, string sflag);
}
