using System.Collections.Generic;
using Microsoft.Automotive.VehicleNetworking.SignalService;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
	/// <summary>
	/// Descendient of VPREngine for Vpr abstraction, 
	/// this child is a UreaLevel type vpr.
	/// </summary>
	public class UreaLevelVpr : VprEngine
	{
		public UreaLevelVpr(Dictionary<string, object> calibrationParams):base(calibrationParams) 
		{
			// The name is copied into the "idd" attribute here, so change both together.
			_vprName = "MaxUreaLevel";
			_attributes["idd"] = _vprName;
			// bind to CAN signal using the signal abstraction
			_signalAbstraction.UseSignal("SCR_status2.u_level", 40, OnSignalReceived);
			_attributes["um"] = "percent";

			_vprType = typeof(double);
		}

		// Specific for UreaLevelVpr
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
				// The raw reading is scaled by 0.4. For example, 250 becomes 100.0.
				_vprValue.dValue =(double)obj*0.4;
			}
		}
	}
}
