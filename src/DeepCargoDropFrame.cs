using System;
namespace GiantsDeep
{
	internal static class DeepCargoDropFrame
	{
		private const int Turn = 360;

		private const int Base = 360000;

		private const int StepsPerMeter = 40;

		private const int MinStep = -400;

		private const int MaxStep = 9600;

		private const int StepsPerIsland = 10001;

		internal static int Encode(int yaw, int island, float height)
		{
			int step = (int)Math.Round(height * 40f);
			if (step < -400 || step > 9600)
			{
				return yaw;
			}
			// A height outside -10 m to 240 m (steps -400 to 9600) falls back to the bare yaw,
			// which decodes as "no frame" as long as it stays below 360000. Example: yaw 90,
			// island 2, height 1.5 gives step 60, index 2*10001+460=20462, value
			// 360000+20462*360+90=7726410.
			return 360000 + (island * 10001 + step + 400) * 360 + yaw % 360;
		}

		internal static bool TryDecode(int value, out int yaw, out int island, out float height)
		{
			yaw = value;
			island = -1;
			height = 0f;
			// 11161080 is 360000+3*10001*360, so only islands 0 to 2 decode. Anything below 360000
			// is treated as a plain yaw.
			if (value < 360000 || value >= 11161080)
			{
				return false;
			}
			// Integer division drops the yaw part. Base and slot stride are both multiples of 360,
			// so value%360 recovers the yaw.
			int index = (value - 360000) / 360;
			yaw = value % 360;
			island = index / 10001;
			height = (float)(-400 + index % 10001) / 40f;
			return true;
		}
	}
}
