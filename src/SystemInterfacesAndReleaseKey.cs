/*
 * Declares two service contracts and a key. One contract reads and writes a uint value under a
 * Guid-identified scheme. The other covers power plans, free memory, process priority and closing
 * processes. The key is held as a pair of string constants named as a public key's modulus and
 * exponent.
 */
using System;

namespace GarsaTor
{
    public interface IWifiPower713 {
        Guid Current();
        uint Read(Guid scheme);
        void Write(Guid scheme, uint value);
    }
    public interface IBoostSystem713 {
        string ActivePower();
        string PerformancePower();
        bool PowerWasCreated(string guid);
        void SetPower(string guid);
        void DeletePower(string guid);
        long FreeMemory();
        int Priority(BoostProcess713 game);
        void SetPriority(BoostProcess713 game, int priority);
        bool Close(BoostProcess713 app);
    }
    public static class ReleasePublicKey {
        /// <summary>
        /// Modulus and Exponent only have meaning together, as parts of one key.
        /// </summary>
        public const string Modulus = "zMEkA5y+czf7QO5M3vgWQxrxk34X+byr+1oCfu58kNMxCGxbZKHz2TeZeP21X3ZF9pAZNoWInYVbztelsyaUp76hgG9rIC19rKWHDh7M1zWHN60d5kJ2xXQmxZvfRfyN2LM/LuwirUdlDoseQUhzT8y/Dry89CndxyAoQtRVza2hBwoeoqk+mfZJEly9p+UjgPviULg0Ym7dPOymy7BYHImAvFL/VuZHpBHMDwIu/n0Klrac0bDdNTdpXEJ3iMuqDpe8QfWrmM5VgQ8cQHNCeBcU+Ep9egfhHJU9hx6OAfyk+XzVkhf9KrfH+X8ltsCeZii/8GLZcm00YzUXkm9EiKqJd7b0EYqTr8dnRmjZi+d3l47tW0vjDXJWA/vhANmCrPku9DMpcXaMmHQv2WwacWsvCq0lSirIsVkbS1NWj38i5VFW7zWj5vlFUph3g30GW4EPVEeCSDS5xE9jqHdUqhnCx21/hzkGjO07xDDrAG1Zpm2hvgHpsVGlI2UNllPf";
        public const string Exponent = "AQAB";
    }
}
