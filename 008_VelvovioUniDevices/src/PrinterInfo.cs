/*
 * Holds a printer's ID and name, both set by the constructor and writable afterwards.
 */
namespace Velvovio.Uni.Devices
{
    public class PrinterInfo  //硬件信息--打印机
    {
        public PrinterInfo(string id, string name)
        {
            ID = id;
            Name=name;
        }
        public  string ID { get; set; }
        public  string Name { get; set; }
    }
}
