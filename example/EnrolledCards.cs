using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixdalin.OSSSO.OSDPForOSS.Entities;
using Ixdalin.OSSSO.OSDPForOSS.Entities.Mifare;
using Ixdalin.OSSSO.OSDPForOSS.Enumerations;
using Ixdalin.OSSSO.OSDPForOSS.Infrastructure;
using Ixdalin.OSSSO.OSDPForOSS.Notifications;
using Ixdalin.OSSSO.OSDPForOSS.OSDP;
using MediatR;

namespace Ixdalin.OSSSO.OSDPForOSS.Example
{
    /// <summary>
    /// The caller's records: the card UIDs given on the command line are enrolled, any other card
    /// is denied.
    /// </summary>
    public class EnrolledCards : ICardEvaluationService
    {
        private readonly Dictionary<ulong, string> _uids;

        public EnrolledCards(IEnumerable<string> uids)
        {
            _uids = uids.ToDictionary(x => Convert.ToUInt64(x, 16));
        }

        public Task<OssCardSpecification> GetCardSpecificationAsync(string codeData)
        {
            if (!_uids.TryGetValue(Convert.ToUInt64(codeData, 16), out var uid))
            {
                return Task.FromResult<OssCardSpecification>(null);
            }
            var schedule = new DayTimeSchedule(1, 1);
            var workDays = schedule.DaySchedules[0];
            workDays.Monday = workDays.Tuesday = workDays.Wednesday = workDays.Thursday = workDays.Friday = true;
            workDays.TimePeriods[0].ValidFrom = new TimeSpan(7, 0, 0);
            workDays.TimePeriods[0].ValidUntil = new TimeSpan(19, 0, 0);
            var card = new MifareCardData
            {
                InfoFileData = new MifareInfoFile { CredentialId = Convert.FromHexString(uid) },
                DataFile = new MifareDataFile
                {
                    Validity = DateTime.Now.AddDays(1),
                    SiteId = 0x0102,
                    DoorInfos = { new DoorInfo { DoorOrGroupId = 17 }, new DoorInfo { DoorOrGroupId = 3, IsDoorGroup = true, UnlockTime = UnlockTime.ExtendedTime } },
                    DayTimeSchedules = { schedule }
                }
            };
            return Task.FromResult(new OssCardSpecification
            {
                CardType = CardType.MifareDesfireEv1,
                OssInfo = card.GetAdjustedInfoFileData(),
                OssData = card.GetAdjustedDataFileData()
            });
        }
    }

    /// <summary>
    /// Prints that the reader now holds its key; a real caller stores it for the next start.
    /// </summary>
    public class KeySetPrinter : INotificationHandler<ReaderSecureChannelKeySet>
    {
        public Task Handle(ReaderSecureChannelKeySet notification, CancellationToken cancellationToken)
        {
            Console.WriteLine($"Reader at {notification.EndPoint} now holds its secure channel key: start with --key-set from now on");
            return Task.CompletedTask;
        }
    }
}
