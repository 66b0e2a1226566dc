// Stand-in for the platform's 11-bit CAN message map assembly (installed in \\windows\\ as on the unit):
// one static class per map, one nested class per CAN message, one static Signal property per signal the project reads.
using System;

namespace Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map11BIT
{
    public static class CCAN
    {
        public static Guid MapId { get { return new Guid("6f1d2a58-11b1-4c59-9a3b-0000000000c1"); } }
        public static class CCVS { public static Signal11BIT wheel_vehicle_speedSignal { get; } = new Signal11BIT("CCVS.wheel_vehicle_speed"); public static Signal11BIT f_pto_stateSignal { get; } = new Signal11BIT("CCVS.f_pto_state"); public static Signal11BIT f_cc_activeSignal { get; } = new Signal11BIT("CCVS.f_cc_active"); }
        public static class DASH_DISPLAY { public static Signal11BIT FuelLevelSignal { get; } = new Signal11BIT("DASH_DISPLAY.FuelLevel"); }
        public static class DTCO_BAM { public static Signal11BIT DTCO_total_mess_packSignal { get; } = new Signal11BIT("DTCO_BAM.DTCO_total_mess_pack"); }
        public static class DTCO_MPM { public static Signal11BIT DTCO_byte2Signal { get; } = new Signal11BIT("DTCO_MPM.DTCO_byte2"); public static Signal11BIT DTCO_byte3Signal { get; } = new Signal11BIT("DTCO_MPM.DTCO_byte3"); public static Signal11BIT DTCO_byte4Signal { get; } = new Signal11BIT("DTCO_MPM.DTCO_byte4"); public static Signal11BIT DTCO_byte5Signal { get; } = new Signal11BIT("DTCO_MPM.DTCO_byte5"); public static Signal11BIT DTCO_byte6Signal { get; } = new Signal11BIT("DTCO_MPM.DTCO_byte6"); public static Signal11BIT DTCO_byte7Signal { get; } = new Signal11BIT("DTCO_MPM.DTCO_byte7"); public static Signal11BIT DTCO_byte8Signal { get; } = new Signal11BIT("DTCO_MPM.DTCO_byte8"); public static Signal11BIT DTCO_conf_seq_numSignal { get; } = new Signal11BIT("DTCO_MPM.DTCO_conf_seq_num"); }
        public static class EBC1 { public static Signal11BIT brake_ped_posSignal { get; } = new Signal11BIT("EBC1.brake_ped_pos"); }
        public static class EEC1 { public static Signal11BIT engine_speedSignal { get; } = new Signal11BIT("EEC1.engine_speed"); public static Signal11BIT percent_torqueSignal { get; } = new Signal11BIT("EEC1.percent_torque"); }
        public static class ENG_TEMP { public static Signal11BIT eng_cool_tempSignal { get; } = new Signal11BIT("ENG_TEMP.eng_cool_temp"); public static Signal11BIT eng_oil_tempSignal { get; } = new Signal11BIT("ENG_TEMP.eng_oil_temp"); }
        public static class ETC2 { public static Signal11BIT curr_gearSignal { get; } = new Signal11BIT("ETC2.curr_gear"); }
        public static class FUELE { public static Signal11BIT t_fuel_rateSignal { get; } = new Signal11BIT("FUELE.t_fuel_rate"); }
        public static class Fuel_Consumption { public static Signal11BIT TotalFuelUsedSignal { get; } = new Signal11BIT("Fuel_Consumption.TotalFuelUsed"); }
        public static class MUX_info { public static Signal11BIT BatteryVoltageLevelSignal { get; } = new Signal11BIT("MUX_info.BatteryVoltageLevel"); }
        public static class REQUEST_PGN_Tele2DTCO { public static Signal11BIT DTCO_requestedSignal { get; } = new Signal11BIT("REQUEST_PGN_Tele2DTCO.DTCO_requested"); public static Signal11BIT PGN_requestedSignal { get; } = new Signal11BIT("REQUEST_PGN_Tele2DTCO.PGN_requested"); }
        public static class SCR_status2 { public static Signal11BIT u_levelSignal { get; } = new Signal11BIT("SCR_status2.u_level"); }
        public static class Service { public static Signal11BIT ServiceDistanceSignal { get; } = new Signal11BIT("Service.ServiceDistance"); }
        public static class TCO1 { public static Signal11BIT TCO_vhe_speedSignal { get; } = new Signal11BIT("TCO1.TCO_vhe_speed"); public static Signal11BIT driver1_wsSignal { get; } = new Signal11BIT("TCO1.driver1_ws"); public static Signal11BIT driver2_wsSignal { get; } = new Signal11BIT("TCO1.driver2_ws"); public static Signal11BIT driver_card_1Signal { get; } = new Signal11BIT("TCO1.driver_card_1"); public static Signal11BIT driver_card_2Signal { get; } = new Signal11BIT("TCO1.driver_card_2"); }
        public static class TimeDate { public static Signal11BIT t_daySignal { get; } = new Signal11BIT("TimeDate.t_day"); public static Signal11BIT t_hoursSignal { get; } = new Signal11BIT("TimeDate.t_hours"); public static Signal11BIT t_minutesSignal { get; } = new Signal11BIT("TimeDate.t_minutes"); public static Signal11BIT t_monthSignal { get; } = new Signal11BIT("TimeDate.t_month"); public static Signal11BIT t_secondsSignal { get; } = new Signal11BIT("TimeDate.t_seconds"); public static Signal11BIT t_yearSignal { get; } = new Signal11BIT("TimeDate.t_year"); }
        public static class VDHR { public static Signal11BIT TotalDistanceSignal { get; } = new Signal11BIT("VDHR.TotalDistance"); }
        public static class Vehicleweight { public static Signal11BIT axle_locationSignal { get; } = new Signal11BIT("Vehicleweight.axle_location"); public static Signal11BIT axle_weightSignal { get; } = new Signal11BIT("Vehicleweight.axle_weight"); }
    }

    public static class BCAN
    {
        public static Guid MapId { get { return new Guid("6f1d2a58-11b1-4c59-9a3b-0000000000b1"); } }
    }
}
