namespace ControllerVoices
{
    /// <summary>
    /// Picks a TTS/callout character for an aircraft from its airline callsign
    /// and tail number. A matched airline set wins; otherwise the registration
    /// prefix voice map is tried, with the airline default set as the fallback.
    /// </summary>
    public static class DynamicVoiceSelector
    {
        /// <summary>
        /// Airline wins over registration when matched. When preferAirlineOverRegistration
        /// is set and a callsign is given, the airline default is used instead of the registration map.
        /// Otherwise registration wins over a mere Airline-fallback (<see cref="CommonData.AirlineCharacterMaster"/>
        /// always returns a character, so it cannot express "no match" by itself).
        /// </summary>
        public static ControllerCharacter ReturnDynamicCharacter(
            CommonData commonData,
            string airlineIcao,
            string tailNumber,
            out int localIndex,
            out DynamicVoiceSource source,
            VoiceGender genderFilter = VoiceGender.Unspecified,
            bool preferAirlineOverRegistration = false)
        {
            source = DynamicVoiceSource.None;

            var character = commonData.AirlineCharacterMaster.ReturnCharacterFromCallsign(airlineIcao, genderFilter);
            bool hasAirlineCallsign = !string.IsNullOrEmpty(airlineIcao);
            bool airlineMatched = hasAirlineCallsign && commonData.AirlineCharacterMaster.AllAccentSets.ContainsKey(airlineIcao);

            if (airlineMatched)
            {
                source = DynamicVoiceSource.Airline;
            }
            else if (preferAirlineOverRegistration && hasAirlineCallsign)
            {
                source = DynamicVoiceSource.AirlineDefault;
            }
            else if (commonData.RegistrationPrefixVoiceMap != null && !string.IsNullOrEmpty(tailNumber))
            {
                var registrationCharacter = commonData.RegistrationPrefixVoiceMap.ReturnCharacterFromTailNumber(tailNumber, genderFilter);
                if (registrationCharacter != null)
                {
                    character = registrationCharacter;
                    source = DynamicVoiceSource.Registration;
                }
            }

            // A callsign was given but neither an airline nor a registration matched, so the
            // master's default set was used. With no callsign and no registration match, source
            // stays None.
            if (source == DynamicVoiceSource.None && hasAirlineCallsign)
                source = DynamicVoiceSource.AirlineDefault;

            localIndex = character.LocalVoiceIndex;
            return character;
        }
    }
}
