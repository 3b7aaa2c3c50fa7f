/*
 * Keeps the last reported screen size in one static instance created by the static constructor.
 * SetSize stores the width and height, and IsOrientationPortrait compares them.
 */
namespace midafen.Views
{
	public class DeviceInfo
	{
		//Best practice example from https://msdn.microsoft.com/en-us/library/ff650316.aspx
		protected static DeviceInfo _instance;
		static DeviceInfo()
		{
			_instance = new DeviceInfo();
		}
		protected DeviceInfo() { }

		double width;
		double height;

		public static bool IsOrientationPortrait()
		{
			// Before SetSize both values are zero, which gives false. A square size also gives
			// false, while 320 by 568 gives true.
			return _instance.height > _instance.width;
		}

		public static void SetSize(double width, double height)
		{
			_instance.width = width;
			_instance.height = height;
		}
	}
}
