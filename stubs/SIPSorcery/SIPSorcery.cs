// Stand-in for the SIPSorcery WebRTC library (namespaces SIPSorcery.Net and SIPSorceryMedia.Abstractions),
// which the package registry here does not serve. It holds only the members 002 SysStreamer.cs uses: it reads
// the browser's offer and refuses one whose video section carries none of the track's codecs (H.264), writes
// the local answer for the offer's sections, hands out a host candidate on the bind address, reports itself
// connected once the answer is set and a remote candidate is known (ICE needs one to check against), and
// drops the video frames handed to it. It carries no ICE checks, DTLS, SCTP or RTP: nothing leaves the
// machine, and since the browser opens the data channels over SCTP, ondatachannel never fires here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum { VP8 = 100, H264 = 102 }

    public class VideoFormat
    {
        public readonly VideoCodecsEnum Codec;
        public readonly int FormatID, ClockRate;
        public readonly string Parameters;
        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string parameters)
        { Codec = codec; FormatID = formatID; ClockRate = clockRate; Parameters = parameters; }
    }
}

namespace SIPSorcery.Net
{
    public enum RTCSdpType { answer, offer, pranswer, rollback }
    public enum SetDescriptionResultEnum { OK, Error, VideoIncompatible }
    public enum RTCPeerConnectionState { closed, failed, disconnected, @new, connecting, connected }
    public enum RTCIceConnectionState { closed, failed, disconnected, @new, checking, connected }
    public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
    public enum DataChannelPayloadProtocols { WebRTC_DCEP = 50, WebRTC_String = 51, WebRTC_Binary = 53 }

    public class RTCIceServer { public string urls, username, credential; }
    public class RTCConfiguration { public List<RTCIceServer> iceServers; public IPAddress X_BindAddress; }
    public class RTCSessionDescriptionInit { public RTCSdpType type; public string sdp; }
    public class RTCIceCandidateInit { public string candidate, sdpMid; public ushort sdpMLineIndex; }
    public class RTCIceCandidate { public string candidate, sdpMid; public ushort sdpMLineIndex; }
    public class RTCAnswerOptions { }

    public class MediaStreamTrack
    {
        public readonly List<VideoFormat> Capabilities;
        public readonly MediaStreamStatusEnum StreamStatus;
        public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum status) { Capabilities = formats; StreamStatus = status; }
    }

    public delegate void OnDataChannelMessageDelegate(RTCDataChannel dc, DataChannelPayloadProtocols protocol, byte[] data);

    public class RTCDataChannel
    {
        public string label;
        public event OnDataChannelMessageDelegate onmessage;
        public void send(string message) { throw new InvalidOperationException("the stand-in carries no SCTP"); }
    }

    public class RTCPeerConnection
    {
        public event Action<RTCIceCandidate> onicecandidate;
        public event Action<RTCPeerConnectionState> onconnectionstatechange;
        public event Action<RTCIceConnectionState> oniceconnectionstatechange;
        public event Action<RTCDataChannel> ondatachannel;
        public RTCPeerConnectionState connectionState = RTCPeerConnectionState.@new;

        readonly RTCConfiguration config;
        readonly List<MediaStreamTrack> tracks = new List<MediaStreamTrack>();
        readonly string ufrag = Guid.NewGuid().ToString("N").Substring(0, 8), pwd = Guid.NewGuid().ToString("N");
        string[] offer;
        int videoPt = -1, remoteCandidates;
        VideoFormat videoFormat;
        bool answerSet;
        UdpClient socket;

        public RTCPeerConnection(RTCConfiguration configuration) { config = configuration ?? new RTCConfiguration(); }

        public void addTrack(MediaStreamTrack track) { tracks.Add(track); }

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
        {
            if (init == null || init.type != RTCSdpType.offer || string.IsNullOrEmpty(init.sdp)) return SetDescriptionResultEnum.Error;
            string[] lines = init.sdp.Replace("\r", "").Split('\n');
            bool video = false;
            foreach (string l in lines)
            {
                if (l.StartsWith("m=")) video = l.StartsWith("m=video");
                if (!video || videoFormat != null || !l.StartsWith("a=rtpmap:")) continue;
                // a=rtpmap:<pt> <codec>/<clock>: the first of the browser's codecs that a track sends
                string[] p = l.Substring(9).Split(' ', '/');
                int pt;
                VideoFormat f = p.Length < 2 || !int.TryParse(p[0], out pt) ? null : tracks.SelectMany(t => t.Capabilities)
                    .FirstOrDefault(c => string.Equals(c.Codec.ToString(), p[1], StringComparison.OrdinalIgnoreCase));
                if (f != null) { videoFormat = f; videoPt = int.Parse(p[0]); }
            }
            if (videoFormat == null) return SetDescriptionResultEnum.VideoIncompatible;
            offer = lines;
            remoteCandidates += lines.Count(l => l.StartsWith("a=candidate:"));
            return SetDescriptionResultEnum.OK;
        }

        /// <summary>The answer to the offer's sections: video sent with the agreed codec, data channels kept, any other section refused.</summary>
        public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions options)
        {
            if (offer == null) throw new InvalidOperationException("no remote offer");
            var sdp = new StringBuilder("v=0\r\no=- " + DateTime.UtcNow.Ticks + " 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
            string[] mids = offer.Where(l => l.StartsWith("a=mid:")).Select(l => l.Substring(6)).ToArray();
            if (mids.Length > 0) sdp.Append("a=group:BUNDLE " + string.Join(" ", mids) + "\r\n");
            for (int i = 0; i < offer.Length; i++)
            {
                string l = offer[i];
                if (!l.StartsWith("m=")) continue;
                string mid = offer.Skip(i + 1).TakeWhile(x => !x.StartsWith("m=")).Where(x => x.StartsWith("a=mid:")).Select(x => x.Substring(6)).FirstOrDefault();
                string[] m = l.Substring(2).Split(' ');
                if (m[0] == "video")
                    sdp.Append("m=video 9 UDP/TLS/RTP/SAVPF " + videoPt + "\r\nc=IN IP4 0.0.0.0\r\na=sendonly\r\na=rtpmap:" + videoPt + " " + videoFormat.Codec + "/" + videoFormat.ClockRate
                        + "\r\na=fmtp:" + videoPt + " " + videoFormat.Parameters + "\r\n");
                else if (m[0] == "application")
                    sdp.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=sctp-port:5000\r\n");
                else { sdp.Append("m=" + m[0] + " 0 " + (m.Length > 3 ? m[2] + " " + m[3] : "RTP/AVP 0") + "\r\n"); continue; }
                sdp.Append("a=ice-ufrag:" + ufrag + "\r\na=ice-pwd:" + pwd + "\r\na=setup:active\r\n");
                if (mid != null) sdp.Append("a=mid:" + mid + "\r\n");
            }
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp.ToString() };
        }

        /// <summary>Sets the answer and gathers the host candidate: a UDP port bound on the configured address.</summary>
        public void setLocalDescription(RTCSessionDescriptionInit init)
        {
            if (init == null || init.type != RTCSdpType.answer) throw new ArgumentException("an answer is expected");
            answerSet = true;
            IPAddress bind = config.X_BindAddress ?? IPAddress.Any;
            socket = new UdpClient(new IPEndPoint(bind, 0));
            int port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
            string mid = offer.Where(l => l.StartsWith("a=mid:")).Select(l => l.Substring(6)).FirstOrDefault() ?? "0";
            onicecandidate?.Invoke(new RTCIceCandidate { candidate = "candidate:1 1 udp 2130706431 " + (bind.Equals(IPAddress.Any) ? IPAddress.Loopback : bind) + " " + port + " typ host generation 0", sdpMid = mid });
            Check();
        }

        public void addIceCandidate(RTCIceCandidateInit init)
        {
            if (init == null || string.IsNullOrEmpty(init.candidate)) return;
            remoteCandidates++;
            Check();
        }

        // connected once both sides' candidates are known (the checks themselves are not carried out)
        void Check()
        {
            if (!answerSet || remoteCandidates == 0 || connectionState != RTCPeerConnectionState.@new) return;
            connectionState = RTCPeerConnectionState.connecting;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
            onconnectionstatechange?.Invoke(connectionState);
            connectionState = RTCPeerConnectionState.connected;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
            onconnectionstatechange?.Invoke(connectionState);
        }

        public void SendVideo(uint durationRtpUnits, byte[] sample) { }

        public void close()
        {
            if (connectionState == RTCPeerConnectionState.closed) return;
            try { if (socket != null) socket.Close(); } catch { }
            connectionState = RTCPeerConnectionState.closed;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.closed);
            onconnectionstatechange?.Invoke(connectionState);
        }
    }
}
