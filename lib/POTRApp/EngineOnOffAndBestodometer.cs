/*
 * Pairs the engine on/off trigger id with the best odometer value.
 */
namespace POTRApp
{
	public struct EngineOnOffAndBestodometer
	{
		public hTriggerId EngOnOffTriggerId;
		public double BestOdometer;
	}
}
