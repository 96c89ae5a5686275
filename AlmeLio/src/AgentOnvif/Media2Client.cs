namespace AgentOnvif {
    using System.Diagnostics;
    using System.ServiceModel;
    using System.Threading.Tasks;


    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "8.0.0")]
    public class Media2Client : System.ServiceModel.ClientBase<Media2>, Media2 {
        
        public Media2Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.Threading.Tasks.Task<Capabilities2> GetServiceCapabilitiesAsync() {
            return base.Channel.GetServiceCapabilitiesAsync();
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CreateProfileResponse> Media2.CreateProfileAsync(CreateProfileRequest request) {
            return base.Channel.CreateProfileAsync(request);
        }
        
        public System.Threading.Tasks.Task<CreateProfileResponse> CreateProfileAsync(string Name, ConfigurationRef[] Configuration) {
            CreateProfileRequest inValue = new CreateProfileRequest();
            inValue.Name = Name;
            inValue.Configuration = Configuration;
            return ((Media2)(this)).CreateProfileAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetProfilesResponse1> Media2.GetProfilesAsync(GetProfilesRequest1 request) {
            return base.Channel.GetProfilesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetProfilesResponse1> GetProfilesAsync(string Token, string[] Type) {
            GetProfilesRequest1 inValue = new GetProfilesRequest1();
            inValue.Token = Token;
            inValue.Type = Type;
            return ((Media2)(this)).GetProfilesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AddConfigurationResponse> Media2.AddConfigurationAsync(AddConfigurationRequest request) {
            return base.Channel.AddConfigurationAsync(request);
        }
        
        public System.Threading.Tasks.Task<AddConfigurationResponse> AddConfigurationAsync(string ProfileToken, string Name, ConfigurationRef[] Configuration) {
            AddConfigurationRequest inValue = new AddConfigurationRequest();
            inValue.ProfileToken = ProfileToken;
            inValue.Name = Name;
            inValue.Configuration = Configuration;
            return ((Media2)(this)).AddConfigurationAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RemoveConfigurationResponse> Media2.RemoveConfigurationAsync(RemoveConfigurationRequest request) {
            return base.Channel.RemoveConfigurationAsync(request);
        }
        
        public System.Threading.Tasks.Task<RemoveConfigurationResponse> RemoveConfigurationAsync(string ProfileToken, ConfigurationRef[] Configuration) {
            RemoveConfigurationRequest inValue = new RemoveConfigurationRequest();
            inValue.ProfileToken = ProfileToken;
            inValue.Configuration = Configuration;
            return ((Media2)(this)).RemoveConfigurationAsync(inValue);
        }
        
        public System.Threading.Tasks.Task DeleteProfileAsync(string Token) {
            return base.Channel.DeleteProfileAsync(Token);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetVideoSourceConfigurationsResponse1> Media2.GetVideoSourceConfigurationsAsync(GetVideoSourceConfigurationsRequest1 request) {
            return base.Channel.GetVideoSourceConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetVideoSourceConfigurationsResponse1> GetVideoSourceConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetVideoSourceConfigurationsRequest1 inValue = new GetVideoSourceConfigurationsRequest1();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetVideoSourceConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetVideoEncoderConfigurationsResponse1> Media2.GetVideoEncoderConfigurationsAsync(GetVideoEncoderConfigurationsRequest1 request) {
            return base.Channel.GetVideoEncoderConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetVideoEncoderConfigurationsResponse1> GetVideoEncoderConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetVideoEncoderConfigurationsRequest1 inValue = new GetVideoEncoderConfigurationsRequest1();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetVideoEncoderConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAudioSourceConfigurationsResponse1> Media2.GetAudioSourceConfigurationsAsync(GetAudioSourceConfigurationsRequest1 request) {
            return base.Channel.GetAudioSourceConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAudioSourceConfigurationsResponse1> GetAudioSourceConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetAudioSourceConfigurationsRequest1 inValue = new GetAudioSourceConfigurationsRequest1();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetAudioSourceConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAudioEncoderConfigurationsResponse1> Media2.GetAudioEncoderConfigurationsAsync(GetAudioEncoderConfigurationsRequest1 request) {
            return base.Channel.GetAudioEncoderConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAudioEncoderConfigurationsResponse1> GetAudioEncoderConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetAudioEncoderConfigurationsRequest1 inValue = new GetAudioEncoderConfigurationsRequest1();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetAudioEncoderConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAnalyticsConfigurationsResponse> Media2.GetAnalyticsConfigurationsAsync(GetAnalyticsConfigurationsRequest request) {
            return base.Channel.GetAnalyticsConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAnalyticsConfigurationsResponse> GetAnalyticsConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetAnalyticsConfigurationsRequest inValue = new GetAnalyticsConfigurationsRequest();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetAnalyticsConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetMetadataConfigurationsResponse1> Media2.GetMetadataConfigurationsAsync(GetMetadataConfigurationsRequest1 request) {
            return base.Channel.GetMetadataConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetMetadataConfigurationsResponse1> GetMetadataConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetMetadataConfigurationsRequest1 inValue = new GetMetadataConfigurationsRequest1();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetMetadataConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAudioOutputConfigurationsResponse1> Media2.GetAudioOutputConfigurationsAsync(GetAudioOutputConfigurationsRequest1 request) {
            return base.Channel.GetAudioOutputConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAudioOutputConfigurationsResponse1> GetAudioOutputConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetAudioOutputConfigurationsRequest1 inValue = new GetAudioOutputConfigurationsRequest1();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetAudioOutputConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAudioDecoderConfigurationsResponse1> Media2.GetAudioDecoderConfigurationsAsync(GetAudioDecoderConfigurationsRequest1 request) {
            return base.Channel.GetAudioDecoderConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAudioDecoderConfigurationsResponse1> GetAudioDecoderConfigurationsAsync(string ConfigurationToken, string ProfileToken) {
            GetAudioDecoderConfigurationsRequest1 inValue = new GetAudioDecoderConfigurationsRequest1();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetAudioDecoderConfigurationsAsync(inValue);
        }
        
        public System.Threading.Tasks.Task SetVideoSourceConfigurationAsync(VideoSourceConfiguration Configuration) {
            return base.Channel.SetVideoSourceConfigurationAsync(Configuration);
        }
        
        public System.Threading.Tasks.Task SetVideoEncoderConfigurationAsync(VideoEncoder2Configuration Configuration) {
            return base.Channel.SetVideoEncoderConfigurationAsync(Configuration);
        }
        
        public System.Threading.Tasks.Task SetAudioSourceConfigurationAsync(AudioSourceConfiguration Configuration) {
            return base.Channel.SetAudioSourceConfigurationAsync(Configuration);
        }
        
        public System.Threading.Tasks.Task SetAudioEncoderConfigurationAsync(AudioEncoder2Configuration Configuration) {
            return base.Channel.SetAudioEncoderConfigurationAsync(Configuration);
        }
        
        public System.Threading.Tasks.Task SetMetadataConfigurationAsync(MetadataConfiguration Configuration) {
            return base.Channel.SetMetadataConfigurationAsync(Configuration);
        }
        
        public System.Threading.Tasks.Task SetAudioOutputConfigurationAsync(AudioOutputConfiguration Configuration) {
            return base.Channel.SetAudioOutputConfigurationAsync(Configuration);
        }
        
        public System.Threading.Tasks.Task SetAudioDecoderConfigurationAsync(AudioDecoderConfiguration Configuration) {
            return base.Channel.SetAudioDecoderConfigurationAsync(Configuration);
        }
        
        public System.Threading.Tasks.Task<VideoSourceConfigurationOptions> GetVideoSourceConfigurationOptionsAsync(string ConfigurationToken, string ProfileToken) {
            return base.Channel.GetVideoSourceConfigurationOptionsAsync(ConfigurationToken, ProfileToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetVideoEncoderConfigurationOptionsResponse> Media2.GetVideoEncoderConfigurationOptionsAsync(GetVideoEncoderConfigurationOptionsRequest request) {
            return base.Channel.GetVideoEncoderConfigurationOptionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetVideoEncoderConfigurationOptionsResponse> GetVideoEncoderConfigurationOptionsAsync(string ConfigurationToken, string ProfileToken) {
            GetVideoEncoderConfigurationOptionsRequest inValue = new GetVideoEncoderConfigurationOptionsRequest();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetVideoEncoderConfigurationOptionsAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<AudioSourceConfigurationOptions> GetAudioSourceConfigurationOptionsAsync(string ConfigurationToken, string ProfileToken) {
            return base.Channel.GetAudioSourceConfigurationOptionsAsync(ConfigurationToken, ProfileToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAudioEncoderConfigurationOptionsResponse> Media2.GetAudioEncoderConfigurationOptionsAsync(GetAudioEncoderConfigurationOptionsRequest request) {
            return base.Channel.GetAudioEncoderConfigurationOptionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAudioEncoderConfigurationOptionsResponse> GetAudioEncoderConfigurationOptionsAsync(string ConfigurationToken, string ProfileToken) {
            GetAudioEncoderConfigurationOptionsRequest inValue = new GetAudioEncoderConfigurationOptionsRequest();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetAudioEncoderConfigurationOptionsAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<MetadataConfigurationOptions> GetMetadataConfigurationOptionsAsync(string ConfigurationToken, string ProfileToken) {
            return base.Channel.GetMetadataConfigurationOptionsAsync(ConfigurationToken, ProfileToken);
        }
        
        public System.Threading.Tasks.Task<AudioOutputConfigurationOptions> GetAudioOutputConfigurationOptionsAsync(string ConfigurationToken, string ProfileToken) {
            return base.Channel.GetAudioOutputConfigurationOptionsAsync(ConfigurationToken, ProfileToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAudioDecoderConfigurationOptionsResponse> Media2.GetAudioDecoderConfigurationOptionsAsync(GetAudioDecoderConfigurationOptionsRequest request) {
            return base.Channel.GetAudioDecoderConfigurationOptionsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAudioDecoderConfigurationOptionsResponse> GetAudioDecoderConfigurationOptionsAsync(string ConfigurationToken, string ProfileToken) {
            GetAudioDecoderConfigurationOptionsRequest inValue = new GetAudioDecoderConfigurationOptionsRequest();
            inValue.ConfigurationToken = ConfigurationToken;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetAudioDecoderConfigurationOptionsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<SetEQPresetResponse> Media2.SetEQPresetAsync(SetEQPresetRequest request) {
            return base.Channel.SetEQPresetAsync(request);
        }
        
        public System.Threading.Tasks.Task<SetEQPresetResponse> SetEQPresetAsync(EQPreset Configuration) {
            SetEQPresetRequest inValue = new SetEQPresetRequest();
            inValue.Configuration = Configuration;
            return ((Media2)(this)).SetEQPresetAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<EncoderInstanceInfo> GetVideoEncoderInstancesAsync(string ConfigurationToken) {
            return base.Channel.GetVideoEncoderInstancesAsync(ConfigurationToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetStreamUriResponse> Media2.GetStreamUriAsync(GetStreamUriRequest request) {
            return base.Channel.GetStreamUriAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetStreamUriResponse> GetStreamUriAsync(string Protocol, string ProfileToken) {
            GetStreamUriRequest inValue = new GetStreamUriRequest();
            inValue.Protocol = Protocol;
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetStreamUriAsync(inValue);
        }
        
        public System.Threading.Tasks.Task StartMulticastStreamingAsync(string ProfileToken) {
            return base.Channel.StartMulticastStreamingAsync(ProfileToken);
        }
        
        public System.Threading.Tasks.Task StopMulticastStreamingAsync(string ProfileToken) {
            return base.Channel.StopMulticastStreamingAsync(ProfileToken);
        }
        
        public System.Threading.Tasks.Task SetSynchronizationPointAsync(string ProfileToken) {
            return base.Channel.SetSynchronizationPointAsync(ProfileToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetSnapshotUriResponse> Media2.GetSnapshotUriAsync(GetSnapshotUriRequest request) {
            return base.Channel.GetSnapshotUriAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetSnapshotUriResponse> GetSnapshotUriAsync(string ProfileToken) {
            GetSnapshotUriRequest inValue = new GetSnapshotUriRequest();
            inValue.ProfileToken = ProfileToken;
            return ((Media2)(this)).GetSnapshotUriAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetVideoSourceModesResponse1> Media2.GetVideoSourceModesAsync(GetVideoSourceModesRequest1 request) {
            return base.Channel.GetVideoSourceModesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetVideoSourceModesResponse1> GetVideoSourceModesAsync(string VideoSourceToken) {
            GetVideoSourceModesRequest1 inValue = new GetVideoSourceModesRequest1();
            inValue.VideoSourceToken = VideoSourceToken;
            return ((Media2)(this)).GetVideoSourceModesAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<bool> SetVideoSourceModeAsync(string VideoSourceToken, string VideoSourceModeToken) {
            return base.Channel.SetVideoSourceModeAsync(VideoSourceToken, VideoSourceModeToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetOSDsResponse1> Media2.GetOSDsAsync(GetOSDsRequest1 request) {
            return base.Channel.GetOSDsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetOSDsResponse1> GetOSDsAsync(string OSDToken, string ConfigurationToken) {
            GetOSDsRequest1 inValue = new GetOSDsRequest1();
            inValue.OSDToken = OSDToken;
            inValue.ConfigurationToken = ConfigurationToken;
            return ((Media2)(this)).GetOSDsAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<OSDConfigurationOptions> GetOSDOptionsAsync(string ConfigurationToken) {
            return base.Channel.GetOSDOptionsAsync(ConfigurationToken);
        }
        
        public System.Threading.Tasks.Task SetOSDAsync(OSDConfiguration OSD) {
            return base.Channel.SetOSDAsync(OSD);
        }
        
        public System.Threading.Tasks.Task<string> CreateOSDAsync(OSDConfiguration OSD) {
            return base.Channel.CreateOSDAsync(OSD);
        }
        
        public System.Threading.Tasks.Task DeleteOSDAsync(string OSDToken) {
            return base.Channel.DeleteOSDAsync(OSDToken);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetMasksResponse> Media2.GetMasksAsync(GetMasksRequest request) {
            return base.Channel.GetMasksAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetMasksResponse> GetMasksAsync(string Token, string ConfigurationToken) {
            GetMasksRequest inValue = new GetMasksRequest();
            inValue.Token = Token;
            inValue.ConfigurationToken = ConfigurationToken;
            return ((Media2)(this)).GetMasksAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<MaskOptions> GetMaskOptionsAsync(string ConfigurationToken) {
            return base.Channel.GetMaskOptionsAsync(ConfigurationToken);
        }
        
        public System.Threading.Tasks.Task SetMaskAsync(Mask Mask) {
            return base.Channel.SetMaskAsync(Mask);
        }
        
        public System.Threading.Tasks.Task<string> CreateMaskAsync(Mask Mask) {
            return base.Channel.CreateMaskAsync(Mask);
        }

        public System.Threading.Tasks.Task DeleteMaskAsync(string Token) {
            return base.Channel.DeleteMaskAsync(Token);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetWebRTCConfigurationsResponse> Media2.GetWebRTCConfigurationsAsync(GetWebRTCConfigurationsRequest request) {
            return base.Channel.GetWebRTCConfigurationsAsync(request);
        }

        public System.Threading.Tasks.Task<GetWebRTCConfigurationsResponse> GetWebRTCConfigurationsAsync() {
            GetWebRTCConfigurationsRequest inValue = new GetWebRTCConfigurationsRequest();
            return ((Media2)(this)).GetWebRTCConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<SetWebRTCConfigurationsResponse> Media2.SetWebRTCConfigurationsAsync(SetWebRTCConfigurationsRequest request) {
            return base.Channel.SetWebRTCConfigurationsAsync(request);
        }
        
        public System.Threading.Tasks.Task<SetWebRTCConfigurationsResponse> SetWebRTCConfigurationsAsync(WebRTCConfiguration[] WebRTCConfiguration) {
            SetWebRTCConfigurationsRequest inValue = new SetWebRTCConfigurationsRequest();
            inValue.WebRTCConfiguration = WebRTCConfiguration;
            return ((Media2)(this)).SetWebRTCConfigurationsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAudioClipsResponse> Media2.GetAudioClipsAsync(GetAudioClipsRequest request) {
            return base.Channel.GetAudioClipsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAudioClipsResponse> GetAudioClipsAsync(string Token) {
            GetAudioClipsRequest inValue = new GetAudioClipsRequest();
            inValue.Token = Token;
            return ((Media2)(this)).GetAudioClipsAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<AddAudioClipResponse> AddAudioClipAsync(AddAudioClipRequest request) {
            return base.Channel.AddAudioClipAsync(request);
        }
        
        public System.Threading.Tasks.Task SetAudioClipAsync(string Token, AudioClip Configuration) {
            return base.Channel.SetAudioClipAsync(Token, Configuration);
        }
        
        public System.Threading.Tasks.Task DeleteAudioClipAsync(string Token) {
            return base.Channel.DeleteAudioClipAsync(Token);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<PlayAudioClipResponse> Media2.PlayAudioClipAsync(PlayAudioClipRequest request) {
            return base.Channel.PlayAudioClipAsync(request);
        }
        
        public System.Threading.Tasks.Task<PlayAudioClipResponse> PlayAudioClipAsync(string Token, string[] AudioOutputToken, bool Play, int RepeatCycles) {
            PlayAudioClipRequest inValue = new PlayAudioClipRequest();
            inValue.Token = Token;
            inValue.AudioOutputToken = AudioOutputToken;
            inValue.Play = Play;
            inValue.RepeatCycles = RepeatCycles;
            return ((Media2)(this)).PlayAudioClipAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetPlayingAudioClipsResponse> Media2.GetPlayingAudioClipsAsync(GetPlayingAudioClipsRequest request) {
            return base.Channel.GetPlayingAudioClipsAsync(request);
        }

        public System.Threading.Tasks.Task<GetPlayingAudioClipsResponse> GetPlayingAudioClipsAsync() {
            GetPlayingAudioClipsRequest inValue = new GetPlayingAudioClipsRequest();
            return ((Media2)(this)).GetPlayingAudioClipsAsync(inValue);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
    }
}
