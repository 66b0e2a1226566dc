// Stand-in for the platform's 29-bit CAN message map assembly (installed in \\windows\\ as on the unit):
// one static class per map, one nested class per CAN message, one static Signal property per signal the project reads.
using System;

namespace Microsoft.Automotive.VehicleNetworking.SignalService.ConvergenceMaps.Map29BIT
{
    public static class FMS
    {
        public static Guid MapId { get { return new Guid("6f1d2a58-29b1-4c59-9a3b-0000000000f1"); } }
        public static class CCVS { public static Signal29BIT wheel_vehicle_speedSignal { get; } = new Signal29BIT("CCVS.wheel_vehicle_speed"); public static Signal29BIT f_pto_stateSignal { get; } = new Signal29BIT("CCVS.f_pto_state"); public static Signal29BIT f_cc_activeSignal { get; } = new Signal29BIT("CCVS.f_cc_active"); }
        public static class DASH_DISPLAY { public static Signal29BIT FuelLevelSignal { get; } = new Signal29BIT("DASH_DISPLAY.FuelLevel"); }
        public static class DTCO_BAM { public static Signal29BIT DTCO_total_mess_packSignal { get; } = new Signal29BIT("DTCO_BAM.DTCO_total_mess_pack"); }
        public static class DTCO_MPM { public static Signal29BIT DTCO_byte2Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte2"); public static Signal29BIT DTCO_byte3Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte3"); public static Signal29BIT DTCO_byte4Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte4"); public static Signal29BIT DTCO_byte5Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte5"); public static Signal29BIT DTCO_byte6Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte6"); public static Signal29BIT DTCO_byte7Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte7"); public static Signal29BIT DTCO_byte8Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte8"); public static Signal29BIT DTCO_conf_seq_numSignal { get; } = new Signal29BIT("DTCO_MPM.DTCO_conf_seq_num"); }
        public static class EBC1 { public static Signal29BIT brake_ped_posSignal { get; } = new Signal29BIT("EBC1.brake_ped_pos"); }
        public static class EEC1 { public static Signal29BIT engine_speedSignal { get; } = new Signal29BIT("EEC1.engine_speed"); public static Signal29BIT percent_torqueSignal { get; } = new Signal29BIT("EEC1.percent_torque"); }
        public static class ENG_TEMP { public static Signal29BIT eng_cool_tempSignal { get; } = new Signal29BIT("ENG_TEMP.eng_cool_temp"); public static Signal29BIT eng_oil_tempSignal { get; } = new Signal29BIT("ENG_TEMP.eng_oil_temp"); }
        public static class ETC2 { public static Signal29BIT curr_gearSignal { get; } = new Signal29BIT("ETC2.curr_gear"); }
        public static class FUELE { public static Signal29BIT t_fuel_rateSignal { get; } = new Signal29BIT("FUELE.t_fuel_rate"); }
        public static class Fuel_Consumption { public static Signal29BIT TotalFuelUsedSignal { get; } = new Signal29BIT("Fuel_Consumption.TotalFuelUsed"); }
        public static class MUX_info { public static Signal29BIT BatteryVoltageLevelSignal { get; } = new Signal29BIT("MUX_info.BatteryVoltageLevel"); }
        public static class REQUEST_PGN_Tele2DTCO { public static Signal29BIT DTCO_requestedSignal { get; } = new Signal29BIT("REQUEST_PGN_Tele2DTCO.DTCO_requested"); public static Signal29BIT PGN_requestedSignal { get; } = new Signal29BIT("REQUEST_PGN_Tele2DTCO.PGN_requested"); }
        public static class SCR_status2 { public static Signal29BIT u_levelSignal { get; } = new Signal29BIT("SCR_status2.u_level"); }
        public static class Service { public static Signal29BIT ServiceDistanceSignal { get; } = new Signal29BIT("Service.ServiceDistance"); }
        public static class TCO1 { public static Signal29BIT TCO_vhe_speedSignal { get; } = new Signal29BIT("TCO1.TCO_vhe_speed"); public static Signal29BIT driver1_wsSignal { get; } = new Signal29BIT("TCO1.driver1_ws"); public static Signal29BIT driver2_wsSignal { get; } = new Signal29BIT("TCO1.driver2_ws"); public static Signal29BIT driver_card_1Signal { get; } = new Signal29BIT("TCO1.driver_card_1"); public static Signal29BIT driver_card_2Signal { get; } = new Signal29BIT("TCO1.driver_card_2"); }
        public static class TimeDate { public static Signal29BIT t_daySignal { get; } = new Signal29BIT("TimeDate.t_day"); public static Signal29BIT t_hoursSignal { get; } = new Signal29BIT("TimeDate.t_hours"); public static Signal29BIT t_minutesSignal { get; } = new Signal29BIT("TimeDate.t_minutes"); public static Signal29BIT t_monthSignal { get; } = new Signal29BIT("TimeDate.t_month"); public static Signal29BIT t_secondsSignal { get; } = new Signal29BIT("TimeDate.t_seconds"); public static Signal29BIT t_yearSignal { get; } = new Signal29BIT("TimeDate.t_year"); }
        public static class VDHR { public static Signal29BIT TotalDistanceSignal { get; } = new Signal29BIT("VDHR.TotalDistance"); }
        public static class Vehicleweight { public static Signal29BIT axle_locationSignal { get; } = new Signal29BIT("Vehicleweight.axle_location"); public static Signal29BIT axle_weightSignal { get; } = new Signal29BIT("Vehicleweight.axle_weight"); }
    }

    public static class CCAN
    {
        public static Guid MapId { get { return new Guid("6f1d2a58-29b1-4c59-9a3b-0000000000c2"); } }
        public static class CCVS { public static Signal29BIT wheel_vehicle_speedSignal { get; } = new Signal29BIT("CCVS.wheel_vehicle_speed"); public static Signal29BIT f_pto_stateSignal { get; } = new Signal29BIT("CCVS.f_pto_state"); public static Signal29BIT f_cc_activeSignal { get; } = new Signal29BIT("CCVS.f_cc_active"); }
        public static class DASH_DISPLAY { public static Signal29BIT FuelLevelSignal { get; } = new Signal29BIT("DASH_DISPLAY.FuelLevel"); }
        public static class DTCO_BAM { public static Signal29BIT DTCO_total_mess_packSignal { get; } = new Signal29BIT("DTCO_BAM.DTCO_total_mess_pack"); }
        public static class DTCO_MPM { public static Signal29BIT DTCO_byte2Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte2"); public static Signal29BIT DTCO_byte3Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte3"); public static Signal29BIT DTCO_byte4Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte4"); public static Signal29BIT DTCO_byte5Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte5"); public static Signal29BIT DTCO_byte6Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte6"); public static Signal29BIT DTCO_byte7Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte7"); public static Signal29BIT DTCO_byte8Signal { get; } = new Signal29BIT("DTCO_MPM.DTCO_byte8"); public static Signal29BIT DTCO_conf_seq_numSignal { get; } = new Signal29BIT("DTCO_MPM.DTCO_conf_seq_num"); }
        public static class EBC1 { public static Signal29BIT brake_ped_posSignal { get; } = new Signal29BIT("EBC1.brake_ped_pos"); }
        public static class EEC1 { public static Signal29BIT engine_speedSignal { get; } = new Signal29BIT("EEC1.engine_speed"); public static Signal29BIT percent_torqueSignal { get; } = new Signal29BIT("EEC1.percent_torque"); }
        public static class ENG_TEMP { public static Signal29BIT eng_cool_tempSignal { get; } = new Signal29BIT("ENG_TEMP.eng_cool_temp"); public static Signal29BIT eng_oil_tempSignal { get; } = new Signal29BIT("ENG_TEMP.eng_oil_temp"); }
        public static class ETC2 { public static Signal29BIT curr_gearSignal { get; } = new Signal29BIT("ETC2.curr_gear"); }
        public static class FUELE { public static Signal29BIT t_fuel_rateSignal { get; } = new Signal29BIT("FUELE.t_fuel_rate"); }
        public static class Fuel_Consumption { public static Signal29BIT TotalFuelUsedSignal { get; } = new Signal29BIT("Fuel_Consumption.TotalFuelUsed"); }
        public static class MUX_info { public static Signal29BIT BatteryVoltageLevelSignal { get; } = new Signal29BIT("MUX_info.BatteryVoltageLevel"); }
        public static class REQUEST_PGN_Tele2DTCO { public static Signal29BIT DTCO_requestedSignal { get; } = new Signal29BIT("REQUEST_PGN_Tele2DTCO.DTCO_requested"); public static Signal29BIT PGN_requestedSignal { get; } = new Signal29BIT("REQUEST_PGN_Tele2DTCO.PGN_requested"); }
        public static class SCR_status2 { public static Signal29BIT u_levelSignal { get; } = new Signal29BIT("SCR_status2.u_level"); }
        public static class Service { public static Signal29BIT ServiceDistanceSignal { get; } = new Signal29BIT("Service.ServiceDistance"); }
        public static class TCO1 { public static Signal29BIT TCO_vhe_speedSignal { get; } = new Signal29BIT("TCO1.TCO_vhe_speed"); public static Signal29BIT driver1_wsSignal { get; } = new Signal29BIT("TCO1.driver1_ws"); public static Signal29BIT driver2_wsSignal { get; } = new Signal29BIT("TCO1.driver2_ws"); public static Signal29BIT driver_card_1Signal { get; } = new Signal29BIT("TCO1.driver_card_1"); public static Signal29BIT driver_card_2Signal { get; } = new Signal29BIT("TCO1.driver_card_2"); }
        public static class TimeDate { public static Signal29BIT t_daySignal { get; } = new Signal29BIT("TimeDate.t_day"); public static Signal29BIT t_hoursSignal { get; } = new Signal29BIT("TimeDate.t_hours"); public static Signal29BIT t_minutesSignal { get; } = new Signal29BIT("TimeDate.t_minutes"); public static Signal29BIT t_monthSignal { get; } = new Signal29BIT("TimeDate.t_month"); public static Signal29BIT t_secondsSignal { get; } = new Signal29BIT("TimeDate.t_seconds"); public static Signal29BIT t_yearSignal { get; } = new Signal29BIT("TimeDate.t_year"); }
        public static class VDHR { public static Signal29BIT TotalDistanceSignal { get; } = new Signal29BIT("VDHR.TotalDistance"); }
        public static class Vehicleweight { public static Signal29BIT axle_locationSignal { get; } = new Signal29BIT("Vehicleweight.axle_location"); public static Signal29BIT axle_weightSignal { get; } = new Signal29BIT("Vehicleweight.axle_weight"); }
    }
}
