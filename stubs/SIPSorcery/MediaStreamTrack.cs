// Stand-in for SIPSorcery's media track and RTCP types (SIPSorcery is not served): only what the
// DesktopHost's peer reads.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    video = 2,
}

public enum MediaStreamStatusEnum
{
    SendRecv = 0,
    SendOnly = 1,
}

public class MediaStreamTrack
{
    public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
    {
        Capabilities = formats ?? new List<VideoFormat>();
        StreamStatus = streamStatus;
    }

    public List<VideoFormat> Capabilities { get; }

    public MediaStreamStatusEnum StreamStatus { get; }
}

public enum PSFBFeedbackTypesEnum
{
    PLI = 1,
    FIR = 4,
}

public class RTCPHeader
{
    public PSFBFeedbackTypesEnum PayloadFeedbackMessageType { get; set; }
}

public class RTCPFeedback
{
    public RTCPFeedback(PSFBFeedbackTypesEnum feedbackType)
    {
        Header = new RTCPHeader { PayloadFeedbackMessageType = feedbackType };
    }

    public RTCPHeader Header { get; }
}

public class RTCPCompoundPacket
{
    public RTCPFeedback Feedback { get; set; }
}
