namespace NorriNia.Core.Consent
{
    /// <summary>
    /// Настройки удалённой помощи (секция <see cref="SectionName"/>): лабораторная WebRTC-передача,
    /// SecureHost и политика Ctrl+Alt+Del.
    /// </summary>
    public sealed class RemoteAssistOptions
    {
        /// <summary>
        /// Configuration section bound to this class; renaming it breaks binding of every property
        /// below.
        /// </summary>
        public const string SectionName = "RemoteAssist";

        /// <summary>Включить лабораторную WebRTC-передачу.</summary>
        public bool LabWebRtcEnabled { get; set; }

        /// <summary>Полный путь к <c>ffmpeg.exe</c> (необязательно).</summary>
        public string? LabFFmpegPath { get; set; }

        /// <summary>
        /// ICE-серверы (STUN/TURN) для RTCPeerConnection. Набор берётся из операторских настроек.
        /// </summary>
        public System.Collections.Generic.List<LabIceServerOptions> LabIceServers { get; set; } = [];

        /// <summary>
        /// SecureHost для сессии: ввод/захват в отдельном процессе.
        /// </summary>
        public bool SecureHostEnabled { get; set; } = true;

        /// <summary>
        /// Включить политику Ctrl+Alt+Del (<c>SoftwareSASGeneration</c>) для SecureHost.
        /// </summary>
        public bool SasEnabled { get; set; } = true;

        /// <summary>Лабораторный видеокодек: Auto/H264/VP8.</summary>
        public string LabVideoCodec { get; set; } = "Auto";

        /// <summary>Кодировщик H.264 для лабораторного трека.</summary>
        public string LabH264Encoder { get; set; } = "FFmpeg";

        /// <summary>Лабораторная запись медиаметрик в JSONL.</summary>
        public bool MediaJsonlEnabled { get; set; }

        /// <summary>
        /// Если <see cref="LabSecureHostEnabled"/> задан явно (<see cref="LabSecureHostEnabledConfigured"/>), решает он;
        /// иначе достаточно любого из флагов.
        /// </summary>
        public bool IsSecureHostCapabilityEnabled =>
            LabSecureHostEnabledConfigured
                ? LabSecureHostEnabled
                : LabSecureHostEnabled || SecureHostEnabled;

        /// <summary>
        /// Lab switch for the secure helper; it only overrides SecureHostEnabled when
        /// LabSecureHostEnabledConfigured is true, e.g. configured=true and false turns the
        /// capability off even with SecureHostEnabled=true.
        /// </summary>
        public bool LabSecureHostEnabled { get; set; }

        /// <summary>
        /// Marks LabSecureHostEnabled as set explicitly; while false, LabSecureHostEnabled can only
        /// add capability, never remove it.
        /// </summary>
        public bool LabSecureHostEnabledConfigured { get; set; }

        /// <summary>
        /// Lab flag read elsewhere; this class gives it no default beyond false.
        /// </summary>
        public bool LabSecureHostIndicationInCapture { get; set; }

        /// <summary>
        /// Lab flag for input diagnostics; false unless configured.
        /// </summary>
        public bool LabSecureHostInputDiag { get; set; }
    }

    /// <summary>ICE-сервер из <see cref="RemoteAssistOptions.LabIceServers"/>. Формат WebRTC:
    /// <c>urls</c>: STUN/TURN URL; <c>username</c>/<c>credential</c> нужны только для TURN.</summary>
    public sealed class LabIceServerOptions
    {
        /// <summary>STUN/TURN URL.</summary>
        public string Urls { get; set; } = string.Empty;

        /// <summary>
        /// Only needed for TURN entries; null for STUN.
        /// </summary>
        public string? Username { get; set; }

        /// <summary>
        /// Paired with Username for TURN; null for STUN.
        /// </summary>
        public string? Credential { get; set; }
    }
}
