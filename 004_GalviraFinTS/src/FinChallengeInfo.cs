/*
 * Plain data holder for a challenge string together with its expiry date and time.
 */
using Galvira.Swift;

namespace Galvira.FinTS
{
    public class FinChallengeInfo
    {
        public string Challenge;
        public SwiftDate ChallengeExpiryDate;
        public SwiftTime ChallengeExpiryTime;
    }
}
