/*
 * Builds and parses TLS hello extension data for the ServerHandshake class. BuildRequest writes
 * the hello header and calls BuildOptions, which uses WriteOption for some of the length-prefixed
 * extensions. ParseOptions walks the peer's extension block and sets the shared fields for the
 * selected application protocol and the extended-master-secret agreement. ApplyConfig derives and
 * activates session keys after the pre-master secret and randoms are set.
 */
namespace FileTransfer {
internal partial class ServerHandshake : ICancellationProvider, ISshSession {

    /// <summary>
    /// Maps each comma-separated scheme name to its id, then keeps only the ids that suit the
    /// certificate's key type and curve. Type 1 keeps 2052–2054, and types 3 and 4 keep one code
    /// per curve id. A null certificate gives keyType 0, so the list is empty, as it is for any
    /// other key type.
    /// </summary>
    private static CertificateModel.AlgorithmList FilterExtensionCodes(CertificateHandle certificate, string schemeList) {
    string[] names = StringHelper.SplitList(schemeList, ",", true, false);
    int[] codes = new int[names.Length];
    CertificateModel.AlgorithmList result;
    int keyType;
    for (int i = 0; i < names.Length; i++) {
    codes[i] = TlsKeyConstants.GetSignatureSchemeId(names[i]);
    }
    result = new CertificateModel.AlgorithmList();
    keyType = 0;
    if (certificate != null) {
    keyType = certificate.GetKeyType();
    }
    if (keyType == 1) {
    for (int i = 0; i < codes.Length; i++) {
    int code = codes[i];
    if (code == 2052 || code == 2053 || code == 2054) {
    result.Add(code);
    }
    }
    }
    else if (keyType == 3) {
    // For example, with curve 1 and the names mapping to 1027 and 1283, only 1283 is kept.
    int curve = ((EcCurveKey)CertificateBuilder.GetEcParameters(certificate)).CurveId;
    for (int i = 0; i < codes.Length; i++) {
    int code = codes[i];
    if (curve == 0 && code == 1027) {
    result.Add(code);
    }
    else if (curve == 1 && code == 1283) {
    result.Add(code);
    }
    else if (curve == 2 && code == 1539) {
    result.Add(code);
    }
    }
    }
    else if (keyType == 4) {
    int curve = ((EcCurveKey)CertificateBuilder.GetEdParameters(certificate)).CurveId;
    for (int i = 0; i < codes.Length; i++) {
    int code = codes[i];
    if (curve == 3 && code == 2055) {
    result.Add(code);
    }
    else if (curve == 4 && code == 2056) {
    result.Add(code);
    }
    }
    }
    return result;
    }

    /// <summary>
    /// Each entry is a 2-byte type, a 2-byte length and a body, so each one takes 4 + length from
    /// remaining.
    /// </summary>
    private void ParseOptions(Packet packet, int remaining) {
    int type;
    int length;
    while (remaining > 0) {
    type = packet.ReadUInt16();
    length = packet.ReadUInt16();

    switch (type) {
    case 16:
    int listLength = packet.ReadUInt16();
    // Names carry a one-byte length and are appended comma-separated. A list of 3 holding "h2"
    // reads a length of 2 and then stops at 0.
    while (listLength > 0) {
    int nameLength = packet.ReadByteValue();
    if (selectedApplicationProtocol.Length > 0) {
    selectedApplicationProtocol += ",";
    }
    selectedApplicationProtocol += StringHelper.GetString(packet.ReadRaw(nameLength));
    listLength -= nameLength + 1;
    }
    break;
    case 23:
    // This is only set when the local side also enabled the feature, and no body bytes are read.
    if (features.extendedMasterSecret) {
    extendedMasterSecretAgreed = true;
    }
    break;
    // The body is skipped so that the next type read lines up.
    default:
    packet.ReadRaw(length);
    break;
    }

    remaining -= 4 + length;
    }
    }

    private Packet BuildRequest() {
    Packet packet = NewHandshakeMessage(1);
    packet.WriteInt16(handshakeState.clientVersion);
    packet.WriteBytes(handshakeState.ClientRandom);
    if (handshakeState.sessionId != null) {
    packet.WriteByte(handshakeState.sessionId.Length);
    packet.WriteBytes(handshakeState.sessionId);
    }
    else {
    packet.WriteByte(0);
    }
    // The length is in bytes, two per code, so 3 codes give 6.
    packet.WriteUInt16(portCodes.Length * 2);
    Packet options;
    for (int i = 0; i < portCodes.Length; i++) {
    packet.WriteUInt16(portCodes[i]);
    }
    packet.WriteByte(1);
    packet.WriteByte(0);
    options = BuildOptions();
    // The block length is always written, even when it is 0 and there is no body.
    packet.WriteUInt16(options.GetLength());
    if (options.GetLength() > 0) {
    packet.WriteBytes(options.ToArray());
    }
    return packet;
    }

    /// <summary>
    /// The outer length counts the data plus the inner prefix, so 4 bytes with a 2-byte prefix give
    /// 6.
    /// </summary>
    private void WriteOption(Packet packet, int type, byte[] data, int lengthSize) {
    packet.WriteUInt16(type);
    packet.WriteUInt16(data.Length + lengthSize);
    if (lengthSize == 1) {
    packet.WriteByte(data.Length);
    }
    else {
    packet.WriteUInt16(data.Length);
    }
    packet.WriteBytes(data);
    }

    private Packet BuildOptions() {
    Packet options = new Packet();
    if (IsSendableServerName(serverName)) {
    byte[] hostBytes = StringHelper.GetServerNameBytes(serverName);
    // The outer length covers the list length (2), the name type (1), the name length (2) and the
    // host. An 11-byte host gives 16, 14, 0, 11.
    options.WriteUInt16(0);
    options.WriteUInt16(hostBytes.Length + 1 + 2 + 2);
    options.WriteUInt16(hostBytes.Length + 1 + 2);
    options.WriteByte(0);
    options.WriteUInt16(hostBytes.Length);
    options.WriteBytes(hostBytes);
    }
    // Both lists are sent only when some cipher code needs a named group.
    if (TlsKeyDerivation.AnyUsesNamedGroup(portCodes)) {
    Packet list = new Packet();
    foreach (string name in StringHelper.SplitList(peerIds, ",", true, false)) {
    int code = TlsKeyConstants.GetGroupId(name);
    list.WriteUInt16(code);
    }
    WriteOption(options, ExtendedOptionId, list.ToArray(), 2);
    list.Clear();
    for (int i = 0; i < KnownCodes.Length; i++) {
    list.WriteByte(KnownCodes[i]);
    }
    WriteOption(options, 11, list.ToArray(), 1);
    }
    if (IsTls12Enabled() && !StringHelper.IsEmpty(signatureAlgorithms)) {
    byte[] versionBytes = EncodeSignatureAlgorithms(signatureAlgorithms);
    if (versionBytes.Length != 0) {
    options.WriteUInt16(13);
    options.WriteUInt16(versionBytes.Length + 2);
    options.WriteUInt16(versionBytes.Length);
    options.WriteBytes(versionBytes);
    }
    }
    if (!StringHelper.IsEmpty(applicationProtocols)) {
    string[] protocols = StringHelper.Split(applicationProtocols, ",");
    if (protocols.Length != 0) {
    Packet protocolList = new Packet();
    byte[] protocolBytes;
    for (int i = 0; i < protocols.Length; i++) {
    // A name over 255 characters is dropped because its length must fit in one byte. The extension
    // is still written if every name is dropped.
    if (protocols[i].Length <= 255) {
    protocolList.WriteByte((byte)(protocols[i].Length & 255));
    protocolList.WriteBytes(StringHelper.ToBytes(protocols[i]));
    }
    }
    protocolBytes = protocolList.ToArray();
    options.WriteUInt16(16);
    options.WriteUInt16(protocolBytes.Length + 2);
    options.WriteUInt16(protocolBytes.Length);
    options.WriteBytes(protocolBytes);
    }
    }
    if (features.extendedMasterSecret) {
    options.WriteBytes(new byte[]{0, 23, 0, 0});
    }
    if (secureRenegotiation) {
    WriteOption(options, 65281, expectedRenegotiationInfo, 1);
    }
    if (hasExtraPayload && extraPayload != null) {
    options.WriteUInt16(57);
    options.WriteUInt16(extraPayload.Length);
    options.WriteBytes(extraPayload);
    }
    // Extra data is appended raw, so it must already hold complete encoded entries.
    if (extraData != null && extraData.Length != 0) {
    options.WriteBytes(extraData);
    }
    // Without a usable unexpired ticket, an empty ticket entry is sent instead.
    if (TicketsEnabled() && peerIdentity.GetIdentity().Length != 0 && !peerIdentity.IsExpired()) {
    options.WriteUInt16(35);
    options.WriteUInt16(peerIdentity.GetIdentity().Length);
    options.WriteBytes(peerIdentity.GetIdentity());
    }
    else {
    options.WriteBytes(new byte[]{0, 35, 0, 0});
    }
    return options;
    }

    /// <summary>
    /// The cipher suites are set first. The master secret comes next, from the pre-master secret,
    /// and the key block is derived from it. Keys are assigned before both directions are
    /// activated.
    /// </summary>
    private void ApplyConfig(ConnectionState state) {
    state.ReadState.SetCipherSuite(state.ReadState.CipherSuite._Bgc());
    state.WriteState.SetCipherSuite(state.WriteState.CipherSuite._Bgc());
    state.ComputeMasterSecret(state.PreMasterSecret, state.ClientServerRandom);
    state.ComputeKeyBlock(state.MasterSecret, state.ServerClientRandom);
    state.AssignKeyBlock(state.ClientServerRandom, state.ServerClientRandom);
    state.ReadState.Activate();
    state.WriteState.Activate();
    }

    private byte[] GetPayloadBytes() {
    return packetBuffer.ToArray();
    }
}

}
