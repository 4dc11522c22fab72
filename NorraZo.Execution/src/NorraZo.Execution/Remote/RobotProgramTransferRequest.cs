/*
 * Carries what a transfer adapter needs: the whole delivery request (for password, port, folder
 * and options), the host already normalized, and the exported script. The constructor rejects a
 * null request, a null artifact and a blank host.
 */
using System;
using NorraZo.Execution.Export.UrScript;

namespace NorraZo.Execution.Remote
{
    public sealed class RobotProgramTransferRequest
    {
        public RobotProgramTransferRequest(
            RobotProgramDeliveryRequest deliveryRequest,
            string normalizedHost,
            RobotProgramScriptArtifact scriptArtifact)
        {
            DeliveryRequest = deliveryRequest ?? throw new ArgumentNullException("deliveryRequest");
            if (string.IsNullOrWhiteSpace(normalizedHost))
                throw new ArgumentException(
                    "A normalized host is required.",
                    "normalizedHost");

            NormalizedHost = normalizedHost;
            ScriptArtifact = scriptArtifact ?? throw new ArgumentNullException("scriptArtifact");
        }

        public RobotProgramDeliveryRequest DeliveryRequest { get; private set; }
        public string NormalizedHost { get; private set; }
        public RobotProgramScriptArtifact ScriptArtifact { get; private set; }
    }
}
