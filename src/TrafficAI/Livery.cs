/*
 * Plain data record for one aircraft livery: model author, title, airline, model, parking,
 * registration, ICAO type, parking offset, static pitch and CG, cargo and taxi-light flags, and a
 * separate livery2024 string. It can be built empty or copied field by field from another
 * instance.
 */
namespace TrafficAI
{
    public class Livery
    {
        public ModelAuthor modelAuthor { get; set; }
        public string title { get; set; }
        public string airline { get; set; }
        public string model { get; set; }
        public string parking { get; set; }
        public string parkingAirline { get; set; }
        public string registration { get; set; }
        public string icaoType { get; set; }
        public float parkingX { get; set; }
        public float staticPitch { get; set; }
        public float staticCG { get; set; }
        public bool isCargo { get; set; }
        public string livery2024 { get; set; }
        public bool taxiUsesLandingLight { get; set; }


        /// <summary>
        /// Leaves every string and modelAuthor null, floats at 0 and bools false.
        /// </summary>
        public Livery() { }

        /// <summary>
        /// Copies all fourteen properties; other must not be null. modelAuthor is assigned, not
        /// cloned, so if ModelAuthor is a class both liveries share one object.
        /// </summary>
        public Livery(Livery other)
        {
            modelAuthor = other.modelAuthor;
            title = other.title;
            airline = other.airline;
            model = other.model;
            parking = other.parking;
            parkingAirline = other.parkingAirline;
            registration = other.registration;
            icaoType = other.icaoType;
            parkingX = other.parkingX;
            staticPitch = other.staticPitch;
            staticCG = other.staticCG;
            isCargo = other.isCargo;
            livery2024 = other.livery2024;
            taxiUsesLandingLight = other.taxiUsesLandingLight;
        }
    }
}
