/*
 * Packs a yaw, an island index and a height into one int and unpacks it again. Height is kept in
 * 1/40 m steps from -10 m to 240 m; outside that range Encode returns the bare yaw, which
 * TryDecode rejects when it is below 360000.
 */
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
			int step = (int)Math.Round(height * StepsPerMeter);
			if (step < MinStep || step > MaxStep)
			{
				return yaw;
			}
			// Example: yaw 90, island 1, height 2.5 gives step 100 and index 10001 + 500 = 10501,
			// so the value is 360000 + 10501 × 360 + 90 = 4140450; TryDecode gets 10501 back, yaw
			// 90, island 1 and (−400 + 500) / 40 = 2.5.
			return Base + (island * StepsPerIsland + step - MinStep) * Turn + yaw % Turn;
		}

		internal static bool TryDecode(int value, out int yaw, out int island, out float height)
		{
			yaw = value;
			island = -1;
			height = 0f;
			// The upper bound is 360000 + 3 × 10001 × 360, so only islands 0 to 2 decode.
			if (value < Base || value >= 11161080)
			{
				return false;
			}
			int index = (value - Base) / Turn;
			yaw = value % Turn;
			island = index / StepsPerIsland;
			height = (float)(MinStep + index % StepsPerIsland) / StepsPerMeter;
			return true;
		}
	}
}
