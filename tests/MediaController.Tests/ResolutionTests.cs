/*
 * Tests ResolutionSelector and DeviceShim on songs whose res entries carry given protocolInfo
 * strings. A protocolInfo has four colon-separated fields: protocol, network, MIME type and extra
 * info, where the DLNA.ORG_PN profile and the DLNA.ORG_CI flag are read. GetBestResolutionForDMP
 * matches a song's resolutions against a sink list. GetNativeResolution skips converted
 * resolutions. GetPreferredResolution picks a renderer model's favoured format from a list.
 */
using System;
using System.Collections.Generic;
using MediaController.Common;
using MediaController.Formats;
using MediaController.Formats.DeviceSpecific;
using MediaController.MediaRenderer;
using MediaController.MediaServer;
using MediaController.Utils;
using Xunit;

namespace MediaController.Tests
{
    public class ResolutionTests : StandIn
    {
        const string Mp3 = "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3;DLNA.ORG_OP=01";
        const string Mp3X = "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3X";
        const string Lpcm = "http-get:*:audio/L16:DLNA.ORG_PN=LPCM";
        const string Wma = "http-get:*:audio/x-ms-wma:DLNA.ORG_PN=WMABASE";
        const string MpegNtsc = "http-get:*:video/mpeg:DLNA.ORG_PN=MPEG_PS_NTSC;DLNA.ORG_OP=01";

        ResolutionSelector selector = new ResolutionSelector();

        static PlayListItem Song(params string[] res)
        {
            return new PlayListItem(Didl.Objects(new Server(), Didl.Item("song", "object.item.audioItem.musicTrack", res))[0]);
        }

        [Fact]
        public void LocalPlayerStreamsTheFirstResolutionItSupports()
        {
            // The rtsp and flac entries come first; with the local player's protocol info, Mp3,
            // the third res, is chosen.
            PlayListItem item = Song("rtsp-rtp-udp:*:audio/mpeg:*", "http-get:*:audio/x-flac:*", Mp3, Lpcm);
            Resolution chosen = selector.GetBestResolutionForDMP(UserSettings.Instance.LocalPlayerProtocolInfo, item);

            Assert.Equal(Mp3, chosen.Protocol);
            Assert.Equal(item.AllSupportedResolutions()[2].Url, chosen.Url);
            // Didl gives every res a 0:03:05 duration, which is 185 seconds.
            Assert.Equal(TimeSpan.FromSeconds(185), chosen.Duration);
        }

        [Fact]
        public void ResolutionsMatchTheSinkInEveryFieldAndTheDlnaProfile()
        {
            // A sink lists its protocolInfo entries separated by commas.
            string sink = "http-get:*:audio/mpeg:DLNA.ORG_PN=MP3, http-get:*:audio/L16:*";
            // MP3X fails on its DLNA profile and the wma entry on its MIME type, leaving Mp3.
            Assert.Equal(Mp3, selector.GetBestResolutionForDMP(sink, Song(Mp3X, "http-get:*:audio/x-ms-wma:*", Mp3)).Protocol);
            // The song's first match wins over the sink's order, and the extra DLNA.ORG_OP flag
            // does not stop the match; it is stripped only for the comparison.
            Assert.Equal(Lpcm, selector.GetBestResolutionForDMP(sink, Song(Lpcm + ";DLNA.ORG_OP=01", Mp3)).Protocol.Replace(";DLNA.ORG_OP=01", string.Empty));
            string lpcm44 = "http-get:*:audio/L16;rate=44100;channels=2:DLNA.ORG_PN=LPCM";
            // A MIME type with parameters matches a sink type without them, but not a sink asking
            // for another rate.
            Assert.Equal(lpcm44, selector.GetBestResolutionForDMP(Lpcm, Song(Mp3, lpcm44)).Protocol);
            Assert.Throws<StandardErrorException>(() => selector.GetBestResolutionForDMP("http-get:*:audio/L16;rate=48000:*", Song(lpcm44)));

            // When nothing matches (wrong profile, wrong protocol) the error is
            // FormatNotSupported.
            var e = Assert.Throws<StandardErrorException>(() => selector.GetBestResolutionForDMP(sink, Song(Mp3X, "rtsp-rtp-udp:*:audio/mpeg:*")));
            Assert.Equal(StandardError.FormatNotSupported, e.Error);
        }

        [Fact]
        public void NativeResolutionPassesOverTranscodedOnes()
        {
            // DLNA.ORG_CI=1 marks a converted resolution, so the CI=0 one is returned; a song with
            // only converted resolutions gives null.
            Assert.Equal(Mp3 + ";DLNA.ORG_CI=0", selector.GetNativeResolution(Song(Lpcm + ";DLNA.ORG_CI=1", Mp3 + ";DLNA.ORG_CI=0")).Protocol);
            Assert.Null(selector.GetNativeResolution(Song(Lpcm + ";DLNA.ORG_CI=1")));
        }

        [Fact]
        public void DevicesPreferTheirOwnFormats()
        {
            Func<string, Resolution> r = protocol => new Resolution { Protocol = protocol };
            Resolution mp3 = r(Mp3), lpcm = r(Lpcm), wma = r(Wma), mpeg = r(MpegNtsc);
            var sonos = new Renderer { ModelName = "Sonos ZonePlayer S5" };
            var samsung = new Renderer { ModelName = "Samsung DTV DMR", ModelNumber = "1.0" };

            // The first model prefers LPCM, and without it takes MP3 over WMA.
            Assert.Same(lpcm, DeviceShim.GetPreferredResolution(sonos, new List<Resolution> { wma, mp3, lpcm }));
            Assert.Same(mp3, DeviceShim.GetPreferredResolution(sonos, new List<Resolution> { wma, mp3 }));
            // The second model at number 1.0 ranks MPEG video first, then LPCM, then MP3 ahead of
            // WMA.
            Assert.Same(mpeg, DeviceShim.GetPreferredResolution(samsung, new List<Resolution> { mp3, lpcm, mpeg }));
            Assert.Same(lpcm, DeviceShim.GetPreferredResolution(samsung, new List<Resolution> { mp3, lpcm }));
            Assert.Same(mp3, DeviceShim.GetPreferredResolution(samsung, new List<Resolution> { wma, mp3 }));
            // Another model number or model name gets no preference here: wma, the list's first
            // entry, is returned.
            Assert.Same(wma, DeviceShim.GetPreferredResolution(new Renderer { ModelName = "Samsung DTV DMR", ModelNumber = "2.0" }, new List<Resolution> { wma, mp3 }));
            Assert.Same(wma, DeviceShim.GetPreferredResolution(new Renderer { ModelName = "Other", ModelNumber = "1.0" }, new List<Resolution> { wma, mp3 }));
        }
    }
}
