/*
 * Holds one hazard code row: a description, a ships flag for ground, passenger air, cargo air,
 * rail and vessel, quantities with units of weight for three of those modes, and an update
 * timestamp.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class HZC
    {
        public string hzc_code { get; set; }
        public string? hzc_description { get; set; }
        /// <summary>
        /// Ground and vessel have only a ships flag. Passenger air, cargo air and rail each add a
        /// decimal quantity and a string unit, so a quantity of 5 is read together with its unit
        /// field.
        /// </summary>
        public string? hzc_ships_ground { get; set; }
        public string? hzc_ships_pass_air { get; set; }
        public decimal? hzc_pass_air_qty { get; set; }
        public string? hzc_pass_air_unit_of_weight { get; set; }
        public string? hzc_ships_cargo_air { get; set; }
        public decimal? hzc_cargo_air_qty { get; set; }
        public string? hzc_cargo_air_unit_of_weight { get; set; }
        public string? hzc_ships_rail { get; set; }
        public decimal? hzc_rail_qty { get; set; }
        public string? hzc_rail_unit_of_weight { get; set; }
        public string? hzc_ships_vessel { get; set; }
        public NullableDateTime hzc_db_update_datetime { get; set; }
    }
}
