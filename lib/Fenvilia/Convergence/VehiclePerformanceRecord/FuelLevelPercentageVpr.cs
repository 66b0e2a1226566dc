using Microsoft.Automotive.VehicleNetworking.SignalService;
using System.Collections.Generic;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
	/// <summary>
	/// Descendient of VPREngine for Vpr abstraction, 
	/// this child is a fuel level percentage type vpr.
	/// </summary>
	public class FuelLevelPercentageVpr : VprEngine
	{
		public FuelLevelPercentageVpr(Dictionary<string, object> calibrationParams):base(calibrationParams) 
		{
			// The name is copied into the "idd" attribute here, so change both together.
			_vprName = "MaxFuelLevel";
			_attributes["idd"] = _vprName;
			// bind to CAN signal using the signal abstraction
			_signalAbstraction.UseSignal("DASH_DISPLAY.FuelLevel", 1, OnSignalReceived);
			_attributes["um"] = "percent";

			_vprType = typeof(double);
		}

		// Specific for FuelLevelPercentageVpr
		protected override void ReInitThresholds()
		{
		}

		public override void SignalTimeout()
		{
		}
		

		public override void OnSignalReceived(SignalVal obj)
		{
			base.OnSignalReceived(obj);
			lock(this)
			{
				// Stores the latest reading with no range check. SignalTimeout leaves the last
				// value in place.
				_vprValue.dValue = (double)obj;
			}
		}
	}
}
