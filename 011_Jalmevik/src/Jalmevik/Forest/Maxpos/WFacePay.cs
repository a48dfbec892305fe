/*
 * Builds a face-payment handler from a pay type and provider by creating the chosen subclass by
 * name at runtime, and declares the init, auth-code, result-report and release calls every handler
 * must supply.
 */
using Velvovio;
using Velvovio.Uni.Devices;
using SSPOS;
using System.Drawing.Text;
using System.Runtime.Intrinsics.Arm;
using System.Text.Json;
using Jalmevik.Data;
namespace Jalmevik.Forest.Maxpos
{
	public abstract class WFacePay
	{
		public static WFacePay GetInterFace(string ls_type, string ls_provider)
		{
			WFacePay tao = null;
			System.Runtime.Remoting.ObjectHandle oh = null;
			string name = string.Empty;
			// Only the two WeChat type strings set a class name, and the two named providers pick
			// a separate class from every other provider.
			if (ls_type == "微信" || ls_type == "微支付")
			{
				switch (ls_provider)
				{
					case "付呗":
					case "生活圈":
						name = "WxFacePayFubei";
						break;
					default:
						name = "WxFacePayJalmevik";
						break;
				}
			}
			else if (ls_type == "支付宝")
			{ }
			// Any load or cast failure is swallowed and null returned, as for the Alipay type,
			// whose empty name leaves no class to create.
			try
			{
				oh = Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos." + name);
				tao = (WFacePay)oh.Unwrap();
			}
			catch { }
			return tao;

		}
		public abstract object Init(sys_profile SYS);
		public abstract object Release();
		public abstract object GetAuthCode(object obj);
		public abstract object ReportResult(object obj);
		public string WxpayFaceStatus { get; protected set; }
	}
}
