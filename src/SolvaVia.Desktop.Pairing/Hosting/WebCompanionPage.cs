/*
 * Builds the single HTML page a phone browser loads to pair with the desktop and then send lock
 * and unlock commands to it. The page is a fixed raw-string template with its CSS and script
 * inline. Render stamps one per-response nonce into that template. The embedded script holds all
 * client logic: it reads a pairing challenge from the URL fragment or a saved pairing, signs with
 * a device key kept in IndexedDB, derives AES-GCM channel keys, and then polls the PC's lock state
 * over encrypted envelopes.
 */
using System.Net;

namespace SolvaVia.Desktop.Pairing.Hosting;

/// <summary>
/// Has no state besides the constant template, so Render can be called from any thread and each
/// call returns a fresh string.
/// </summary>
internal static class WebCompanionPage
{
    /// <summary>
    /// Raw, non-interpolated literal, so the braces, quotes and `{{NONCE}}` markers stay literal
    /// text and Render finds them. The script pairs or resumes and then seals each command as
    /// 12-byte IV + AES-GCM ciphertext, with an 8-byte big-endian counter as associated data. A
    /// received counter must exceed the stored one, and a blob under 28 bytes (IV 12 + tag 16) is
    /// rejected. Commands are serialized through channelQueue. An HTTP 409 triggers one
    /// resumeSession before retrying. Status is refreshed every 1500 ms, or every 2000–2500 ms
    /// after an error.
    /// </summary>
    private const string Template = """
<!doctype html>
<html lang="fr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
  <meta name="theme-color" content="#07131d">
  <title>SolreVan Companion</title>
  <style nonce="{{NONCE}}">
    :root {
      color-scheme: dark;
      font-family: "Segoe UI Variable", "Segoe UI", system-ui, -apple-system, sans-serif;
      --ink-950: #030812;
      --ink-900: #07111f;
      --navy-850: #0b1930;
      --surface-800: #0d2037;
      --surface-700: #142d49;
      --border-600: #285273;
      --text-100: #f5f8ff;
      --text-300: #c4d0e2;
      --text-500: #98a9c0;
      --cyan-400: #39d8ff;
      --blue-500: #4b7dff;
      --violet-500: #8b67f6;
      --success-400: #2ddba4;
      --critical-500: #e36d82;
      --amber-400: #f2bc57;
    }
    * { box-sizing: border-box; }
    html { min-height: 100%; background: var(--ink-950); }
    body {
      position: relative;
      isolation: isolate;
      min-height: 100vh;
      min-height: 100dvh;
      margin: 0;
      display: flex;
      align-items: center;
      justify-content: center;
      overflow-x: hidden;
      padding-top: max(22px, env(safe-area-inset-top));
      padding-right: max(18px, env(safe-area-inset-right));
      padding-bottom: max(22px, env(safe-area-inset-bottom));
      padding-left: max(18px, env(safe-area-inset-left));
      color: var(--text-100);
      background:
        radial-gradient(circle at 50% -8%, rgba(57,216,255,.2) 0, rgba(11,45,71,.13) 32%, transparent 56%),
        radial-gradient(circle at 88% 82%, rgba(75,125,255,.11), transparent 38%),
        linear-gradient(155deg, var(--ink-950) 0%, #061224 48%, #100d28 100%);
    }
    body::before {
      content: "";
      position: fixed;
      z-index: -1;
      inset: 0;
      pointer-events: none;
      opacity: .38;
      background:
        linear-gradient(90deg, transparent 0 8%, rgba(57,216,255,.13) 8.2%, transparent 8.4% 91.6%, rgba(75,125,255,.1) 91.8%, transparent 92%),
        linear-gradient(145deg, transparent 0 48%, rgba(57,216,255,.055) 48.15%, transparent 48.3%);
      -webkit-mask-image: linear-gradient(to bottom, rgba(0,0,0,.9), transparent 78%);
      mask-image: linear-gradient(to bottom, rgba(0,0,0,.9), transparent 78%);
    }
    main { width: 100%; min-width: 0; max-width: 430px; }
    .brand { margin: 0 0 20px; text-align: center; }
    .shield-stage {
      position: relative;
      width: 92px;
      height: 104px;
      margin: 0 auto 13px;
      display: grid;
      place-items: center;
    }
    .shield-stage::before,
    .shield-stage::after {
      content: "";
      position: absolute;
      inset: 7px 1px 1px;
      border: 1px solid rgba(57,216,255,.2);
      border-radius: 50%;
      transform: scale(.92);
    }
    .shield-stage::after { inset: 18px 12px 12px; border-color: rgba(139,103,246,.18); }
    .mark {
      width: 76px;
      height: 88px;
      z-index: 1;
      filter: drop-shadow(0 0 18px rgba(57,216,255,.25));
      transition: filter 180ms ease-out, transform 180ms ease-out;
    }
    .shield-fill { fill: url(#shieldSurface); }
    .shield-edge { fill: none; stroke: url(#shieldEdge); stroke-width: 2.5; }
    .shield-check { fill: none; stroke: var(--success-400); stroke-width: 4.5; stroke-linecap: round; stroke-linejoin: round; }
    .shield-circuit { fill: none; stroke: rgba(57,216,255,.55); stroke-width: 1.25; stroke-linecap: round; }
    .status-icon {
      position: absolute;
      z-index: 2;
      right: 1px;
      bottom: 3px;
      width: 31px;
      height: 31px;
      display: grid;
      place-items: center;
      border: 1px solid rgba(57,216,255,.62);
      border-radius: 50%;
      color: var(--cyan-400);
      background: #081a2a;
      box-shadow: 0 0 18px rgba(57,216,255,.24);
      font-size: 1rem;
      font-weight: 800;
    }
    .status-icon.busy::after {
      content: "";
      width: 14px;
      height: 14px;
      border: 2px solid rgba(57,216,255,.2);
      border-top-color: var(--cyan-400);
      border-radius: 50%;
      animation: spin .85s linear infinite;
    }
    .status-icon.busy { font-size: 0; }
    .status-icon.success { color: var(--success-400); border-color: rgba(45,219,164,.58); box-shadow: 0 0 18px rgba(45,219,164,.24); }
    .status-icon.error { color: #ffb3c0; border-color: rgba(227,109,130,.62); box-shadow: 0 0 16px rgba(227,109,130,.2); }
    .brand-name { font-size: 1.31rem; font-weight: 780; letter-spacing: .075em; text-transform: uppercase; }
    .brand-sub { margin-top: 5px; color: var(--cyan-400); font-size: .77rem; font-weight: 650; letter-spacing: .24em; text-transform: uppercase; }
    .card {
      position: relative;
      overflow: hidden;
      padding: 25px 24px 23px;
      border: 1px solid rgba(57,216,255,.28);
      border-radius: 22px;
      background: linear-gradient(145deg, rgba(15,38,61,.95), rgba(7,20,38,.97) 68%, rgba(18,16,43,.96));
      box-shadow: 0 24px 70px rgba(0,0,0,.44), 0 0 36px rgba(57,216,255,.055), inset 0 1px rgba(255,255,255,.045);
      text-align: center;
    }
    .card::before {
      content: "";
      position: absolute;
      top: 0;
      left: 14%;
      width: 72%;
      height: 2px;
      background: linear-gradient(90deg, transparent, var(--cyan-400) 28%, var(--blue-500) 70%, transparent);
      box-shadow: 0 0 14px rgba(57,216,255,.72);
    }
    .card::after {
      content: "";
      position: absolute;
      z-index: 0;
      top: -100px;
      right: -100px;
      width: 220px;
      height: 220px;
      border-radius: 50%;
      background: radial-gradient(circle, rgba(75,125,255,.12), transparent 67%);
      pointer-events: none;
    }
    .card > * { position: relative; z-index: 1; }
    .eyebrow { margin: 0 0 8px; color: var(--text-500); font-size: .71rem; font-weight: 720; letter-spacing: .16em; text-transform: uppercase; }
    h1 { margin: 0; font-size: clamp(1.36rem, 6vw, 1.66rem); font-weight: 740; letter-spacing: -.015em; }
    #detail { margin: 9px auto 0; max-width: 32ch; color: var(--text-300); font-size: .94rem; line-height: 1.5; }
    .connection {
      width: fit-content;
      min-height: 32px;
      margin: 0 auto 18px;
      padding: 7px 12px;
      display: flex;
      align-items: center;
      justify-content: center;
      gap: 8px;
      border: 1px solid rgba(45,219,164,.28);
      border-radius: 999px;
      color: #7eebc9;
      background: rgba(45,219,164,.075);
      font-size: .78rem;
      font-weight: 760;
      letter-spacing: .08em;
      text-transform: uppercase;
    }
    .connection.unavailable { color: #ffc0ca; border-color: rgba(227,109,130,.3); background: rgba(227,109,130,.075); }
    .dot { width: 7px; height: 7px; flex: 0 0 auto; border-radius: 50%; background: currentColor; box-shadow: 0 0 10px currentColor; }
    .pc-state {
      min-height: 91px;
      margin-top: 22px;
      padding: 36px 16px 17px;
      display: grid;
      place-items: center;
      border: 1px solid rgba(57,216,255,.24);
      border-radius: 16px;
      color: var(--text-100);
      background: linear-gradient(135deg, rgba(57,216,255,.09), rgba(75,125,255,.055) 58%, rgba(139,103,246,.065));
      box-shadow: inset 0 1px rgba(255,255,255,.03);
      font-size: clamp(1.14rem, 5vw, 1.34rem);
      font-weight: 790;
      letter-spacing: .015em;
    }
    .pc-state::before {
      content: "État du PC";
      position: absolute;
      top: 14px;
      left: 0;
      right: 0;
      color: var(--text-500);
      font-size: .67rem;
      font-weight: 720;
      letter-spacing: .15em;
      text-transform: uppercase;
    }
    #computer {
      margin: 14px 0 0;
      padding: 0 8px;
      color: var(--text-300);
      font-size: .94rem;
      font-weight: 650;
      overflow-wrap: anywhere;
    }
    #computer::before { content: "Ordinateur · "; color: var(--text-500); font-weight: 500; }
    .primary-action {
      width: 100%;
      min-height: 58px;
      margin-top: 23px;
      padding: 14px 20px;
      border: 1px solid #72e7ff;
      border-radius: 14px;
      color: #021017;
      background: linear-gradient(135deg, #77e9ff 0%, var(--cyan-400) 38%, #4b9cff 100%);
      box-shadow: 0 12px 30px rgba(57,216,255,.18), 0 0 0 1px rgba(255,255,255,.08) inset;
      font: inherit;
      font-size: .98rem;
      font-weight: 820;
      letter-spacing: .085em;
      cursor: pointer;
      touch-action: manipulation;
      transition: transform 120ms ease-out, filter 120ms ease-out, box-shadow 180ms ease-out, opacity 120ms ease-out;
      -webkit-tap-highlight-color: transparent;
    }
    .primary-action:hover:not(:disabled) { filter: brightness(1.07); box-shadow: 0 14px 36px rgba(57,216,255,.26), 0 0 0 1px rgba(255,255,255,.12) inset; }
    .primary-action:active:not(:disabled) { transform: translateY(1px) scale(.995); filter: brightness(.96); }
    .primary-action:focus-visible { outline: 3px solid #ffffff; outline-offset: 3px; }
    .primary-action:disabled { cursor: wait; opacity: .58; box-shadow: none; }
    .action-message { min-height: 1.4em; margin: 12px 0 0; color: var(--text-300); font-size: .84rem; line-height: 1.4; }
    .action-message.error { color: #ffc0ca; }
    .trust-label { margin-top: 17px; color: #78e8c5; font-size: .78rem; font-weight: 650; letter-spacing: .025em; }
    .trust-label::before { content: "✓"; display: inline-grid; place-items: center; width: 19px; height: 19px; margin-right: 7px; border: 1px solid rgba(45,219,164,.42); border-radius: 50%; font-size: .7rem; }
    .privacy { margin: 17px 12px 0; color: #8194aa; font-size: .75rem; line-height: 1.45; text-align: center; }
    .hidden { display: none !important; }
    body[data-protection="locked"] .mark { filter: drop-shadow(0 0 24px rgba(57,216,255,.48)) drop-shadow(0 0 48px rgba(75,125,255,.18)); }
    body[data-protection="locked"] .pc-state { border-color: rgba(57,216,255,.47); background: linear-gradient(135deg, rgba(57,216,255,.15), rgba(75,125,255,.09) 62%, rgba(139,103,246,.09)); box-shadow: 0 0 24px rgba(57,216,255,.08), inset 0 1px rgba(255,255,255,.05); }
    body[data-protection="unlocked"] .shield-check { stroke: #8ceacb; }
    body[data-protection="locking"] .mark,
    body[data-protection="unlocking"] .mark { animation: electricPulse 180ms ease-out 1; }
    body[data-protection="unavailable"] .mark { filter: grayscale(.28) drop-shadow(0 0 12px rgba(227,109,130,.16)); }
    body.command-complete .card::before { animation: commandFlash 200ms ease-out 1; }
    @keyframes spin { to { transform: rotate(360deg); } }
    @keyframes electricPulse { 50% { transform: scale(1.035); filter: drop-shadow(0 0 30px rgba(57,216,255,.62)); } }
    @keyframes commandFlash { 50% { opacity: 1; width: 88%; left: 6%; box-shadow: 0 0 22px rgba(57,216,255,.92); } }
    @media (max-width: 360px) {
      body { padding-right: max(14px, env(safe-area-inset-right)); padding-left: max(14px, env(safe-area-inset-left)); }
      .brand { margin-bottom: 15px; }
      .shield-stage { width: 78px; height: 88px; margin-bottom: 10px; }
      .mark { width: 65px; height: 75px; }
      .status-icon { width: 28px; height: 28px; }
      .card { padding: 21px 18px 19px; border-radius: 19px; }
      .pc-state { margin-top: 18px; min-height: 82px; }
    }
    @media (max-height: 620px) and (orientation: landscape) {
      body { align-items: flex-start; padding-top: max(14px, env(safe-area-inset-top)); padding-bottom: max(12px, env(safe-area-inset-bottom)); }
      main { width: 100%; max-width: 760px; display: grid; grid-template-columns: minmax(120px, 160px) minmax(0, 1fr); gap: 10px 18px; align-items: center; }
      .brand { display: block; margin: 0; }
      .shield-stage { width: 62px; height: 70px; margin: 0 auto 8px; }
      .shield-stage::before, .shield-stage::after, .status-icon { display: none; }
      .mark { width: 58px; height: 67px; }
      .brand-name { font-size: 1rem; letter-spacing: .055em; }
      .brand-sub { margin-top: 3px; font-size: .67rem; }
      .card { padding: 16px 20px 15px; border-radius: 18px; }
      .connection { min-height: 28px; margin-bottom: 10px; padding: 5px 10px; }
      .eyebrow { margin-bottom: 4px; }
      h1 { font-size: 1.25rem; }
      #detail { margin-top: 4px; line-height: 1.35; }
      .pc-state { min-height: 64px; margin-top: 11px; padding: 28px 14px 11px; }
      .pc-state::before { top: 10px; }
      #computer { margin-top: 8px; }
      .primary-action { min-height: 52px; margin-top: 12px; }
      .action-message { margin-top: 7px; }
      .trust-label { margin-top: 9px; }
      .privacy { grid-column: 1 / -1; margin: 0 12px; font-size: .7rem; }
    }
    @media (prefers-reduced-motion: reduce) {
      *, *::before, *::after { animation: none !important; transition-duration: .01ms !important; scroll-behavior: auto !important; }
      .status-icon.busy::after { border-color: var(--cyan-400); opacity: .72; }
    }  </style>
</head>
<body>
  <main>
    <header class="brand" aria-label="SolvaVia Companion">
      <div class="shield-stage" aria-hidden="true">
        <svg class="mark" viewBox="0 0 64 74">
          <defs>
            <linearGradient id="shieldSurface" x1="8" y1="5" x2="55" y2="69" gradientUnits="userSpaceOnUse">
              <stop offset="0" stop-color="#123b5a"/><stop offset=".55" stop-color="#091a30"/><stop offset="1" stop-color="#17143b"/>
            </linearGradient>
            <linearGradient id="shieldEdge" x1="9" y1="6" x2="55" y2="66" gradientUnits="userSpaceOnUse">
              <stop offset="0" stop-color="#39d8ff"/><stop offset=".58" stop-color="#4b7dff"/><stop offset="1" stop-color="#8b67f6"/>
            </linearGradient>
          </defs>
          <path class="shield-fill" d="M32 3 57 12v19c0 18-10 31-25 39C17 62 7 49 7 31V12L32 3Z"/>
          <path class="shield-edge" d="M32 3 57 12v19c0 18-10 31-25 39C17 62 7 49 7 31V12L32 3Z"/>
          <path class="shield-circuit" d="M14 20h8l4-5h12l4 5h8M15 49h7l4 6h12l4-6h7"/>
          <path class="shield-check" d="m20 35 8 8 17-19"/>
        </svg>
        <div id="icon" class="status-icon busy"></div>
      </div>
      <div class="brand-name">SolvaVia</div>
      <div class="brand-sub">Companion</div>
    </header>
    <section id="companionCard" class="card" aria-busy="true">
      <div id="connection" class="connection hidden" role="status" aria-live="polite"><span class="dot" aria-hidden="true"></span><span id="connectionText">Connecté</span></div>
      <div aria-live="polite" aria-atomic="true">
        <p class="eyebrow">Accès de confiance</p>
        <h1 id="title">Association en cours…</h1>
        <p id="detail">Préparation de la demande sécurisée.</p>
      </div>
      <div id="pcState" class="pc-state hidden" role="status" aria-live="polite"></div>
      <div id="computer" class="hidden"></div>
      <button id="primaryAction" class="primary-action hidden" type="button" disabled>VERROUILLER</button>
      <p id="actionMessage" class="action-message hidden" role="status" aria-live="polite"></p>
      <div id="trust" class="trust-label hidden">Appareil de confiance</div>
    </section>    <p class="privacy">Les commandes sont autorisées par SolvaVia sur votre PC. Aucun appareil n’est approuvé automatiquement.</p>
  </main>
  <script nonce="{{NONCE}}">
  (() => {
    "use strict";
    const COMMAND = Object.freeze({
      UNLOCK: 0,
      LOCK: 1,
      REQUEST_STATUS: 2,
      REQUEST_UNLOCK_AUTHORIZATION: 4
    });
    const companionCard = document.getElementById("companionCard");
    const icon = document.getElementById("icon");
    const title = document.getElementById("title");
    const detail = document.getElementById("detail");
    const computer = document.getElementById("computer");
    const connection = document.getElementById("connection");
    const connectionText = document.getElementById("connectionText");
    const pcState = document.getElementById("pcState");
    const primaryAction = document.getElementById("primaryAction");
    const actionMessage = document.getElementById("actionMessage");
    const trust = document.getElementById("trust");
    const utf8 = new TextEncoder();
    const text = new TextDecoder();
    let pairingState = null;
    let lastLocked = null;
    let refreshTimer = null;
    let actionActive = false;
    let refreshStopped = false;
    let channelQueue = Promise.resolve();
    let commandFlashTimer = null;

    function setExperienceState(state) {
      document.body.dataset.protection = state;
    }
    function setBusy(isBusy) {
      companionCard.setAttribute("aria-busy", String(isBusy));
    }
    function flashCommandSuccess() {
      clearTimeout(commandFlashTimer);
      document.body.classList.remove("command-complete");
      requestAnimationFrame(() => {
        document.body.classList.add("command-complete");
        commandFlashTimer = setTimeout(() => document.body.classList.remove("command-complete"), 220);
      });
    }
    function show(kind, heading, message) {
      icon.className = `status-icon ${kind}`;
      icon.textContent = kind === "success" ? "✓" : kind === "error" ? "!" : "";
      title.textContent = heading;
      detail.textContent = message;
      document.body.dataset.tone = kind;
      setBusy(kind === "busy");
    }
    function setConnection(label, available) {
      connection.classList.remove("hidden");
      connection.classList.toggle("unavailable", !available);
      connectionText.textContent = label;
      document.body.dataset.connection = available ? "available" : "unavailable";
    }
    function setActionMessage(message, isError = false) {
      actionMessage.textContent = message || "";
      actionMessage.classList.toggle("hidden", !message);
      actionMessage.classList.toggle("error", Boolean(message) && isError);
    }
    function showComputer(name) {
      computer.textContent = name || "Votre PC";
      computer.classList.remove("hidden");
      trust.classList.remove("hidden");
    }
    function hideControls() {
      connection.classList.add("hidden");
      pcState.classList.add("hidden");
      primaryAction.classList.add("hidden");
      actionMessage.classList.add("hidden");
    }
    function bytesToBase64(bytes) {
      let binary = "";
      for (let offset = 0; offset < bytes.length; offset += 0x8000) {
        binary += String.fromCharCode(...bytes.subarray(offset, offset + 0x8000));
      }
      return btoa(binary);
    }
    function base64ToBytes(value) {
      const binary = atob(value);
      return Uint8Array.from(binary, c => c.charCodeAt(0));
    }
    function decodeFragment(value) {
      let normalized = value.replace(/-/g, "+").replace(/_/g, "/");
      normalized += "=".repeat((4 - normalized.length % 4) % 4);
      return text.decode(base64ToBytes(normalized));
    }
    function counterBytes(value) {
      const data = new Uint8Array(8);
      new DataView(data.buffer).setBigInt64(0, BigInt(value), false);
      return data;
    }
    function codedError(code) {
      const error = new Error(code);
      error.code = code;
      return error;
    }
    function openDatabase() {
      return new Promise((resolve, reject) => {
        const request = indexedDB.open("solrevan-web-companion", 1);
        request.onupgradeneeded = () => request.result.createObjectStore("state");
        request.onsuccess = () => resolve(request.result);
        request.onerror = () => reject(request.error);
      });
    }
    async function readState(key) {
      const db = await openDatabase();
      return new Promise((resolve, reject) => {
        const transaction = db.transaction("state", "readonly");
        const request = transaction.objectStore("state").get(key);
        request.onsuccess = () => resolve(request.result);
        request.onerror = () => reject(request.error);
        transaction.oncomplete = () => db.close();
      });
    }
    async function writeState(key, value) {
      const db = await openDatabase();
      return new Promise((resolve, reject) => {
        const transaction = db.transaction("state", "readwrite");
        transaction.objectStore("state").put(value, key);
        transaction.oncomplete = () => { db.close(); resolve(); };
        transaction.onerror = () => { db.close(); reject(transaction.error); };
      });
    }
    async function getIdentity() {
      let identity = await readState("identity");
      if (identity?.privateKey && identity?.publicKey && identity?.deviceId) return identity;
      const keyPair = await crypto.subtle.generateKey({ name: "ECDSA", namedCurve: "P-256" }, false, ["sign", "verify"]);
      identity = { privateKey: keyPair.privateKey, publicKey: keyPair.publicKey, deviceId: crypto.randomUUID() };
      await writeState("identity", identity);
      return identity;
    }
    async function deriveSessionKeys(desktopPublicKeyBase64, nonceBase64, ephemeralPrivateKey) {
      const desktopPublicKey = await crypto.subtle.importKey("spki", base64ToBytes(desktopPublicKeyBase64), { name: "ECDH", namedCurve: "P-256" }, false, []);
      const sharedSecret = await crypto.subtle.deriveBits({ name: "ECDH", public: desktopPublicKey }, ephemeralPrivateKey, 256);
      const hkdfKey = await crypto.subtle.importKey("raw", sharedSecret, "HKDF", false, ["deriveKey"]);
      const salt = base64ToBytes(nonceBase64);
      const d2c = await crypto.subtle.deriveKey(
        { name: "HKDF", hash: "SHA-256", salt, info: utf8.encode("SolreVan.SecureChannel.DesktopToCompanion.v1") },
        hkdfKey, { name: "AES-GCM", length: 256 }, false, ["decrypt"]);
      const c2d = await crypto.subtle.deriveKey(
        { name: "HKDF", hash: "SHA-256", salt, info: utf8.encode("SolreVan.SecureChannel.CompanionToDesktop.v1") },
        hkdfKey, { name: "AES-GCM", length: 256 }, false, ["encrypt"]);
      return { d2c, c2d };
    }
    async function deriveKeys(challenge, ephemeralPrivateKey) {
      return deriveSessionKeys(challenge.ekpk, challenge.nonce, ephemeralPrivateKey);
    }
    async function openEnvelope(state, envelope, persist = true) {
      if (!envelope || !Number.isSafeInteger(envelope.counter) || typeof envelope.ciphertextBase64 !== "string") {
        throw codedError("PC_UNAVAILABLE");
      }
      const previousCounter = Number(state.receiveCounter ?? 0);
      if (envelope.counter <= previousCounter) throw codedError("SESSION_INVALID");
      const blob = base64ToBytes(envelope.ciphertextBase64);
      if (blob.length < 28) throw codedError("SESSION_INVALID");
      const plain = await crypto.subtle.decrypt(
        { name: "AES-GCM", iv: blob.slice(0, 12), additionalData: counterBytes(envelope.counter), tagLength: 128 },
        state.receiveKey, blob.slice(12));
      state.receiveCounter = envelope.counter;
      if (persist) await writeState("pairing", state);
      return JSON.parse(text.decode(plain));
    }
    async function sealCommand(state, command, payload = null, persist = true) {
      const counter = Number(state.sendCounter ?? 0) + 1;
      const iv = crypto.getRandomValues(new Uint8Array(12));
      const plain = utf8.encode(JSON.stringify({ command, token: state.token, payload }));
      const encrypted = new Uint8Array(await crypto.subtle.encrypt(
        { name: "AES-GCM", iv, additionalData: counterBytes(counter), tagLength: 128 },
        state.sendKey, plain));
      const blob = new Uint8Array(iv.length + encrypted.length);
      blob.set(iv, 0);
      blob.set(encrypted, iv.length);
      state.sendCounter = counter;
      if (persist) await writeState("pairing", state);
      return { counter, ciphertextBase64: bytesToBase64(blob) };
    }
    async function resumeSession() {
      if (!pairingState?.deviceId || !pairingState?.token) {
        throw codedError("SESSION_INVALID");
      }

      const identity = await getIdentity();
      if (identity.deviceId !== pairingState.deviceId) {
        throw codedError("SESSION_INVALID");
      }

      const ephemeral = await crypto.subtle.generateKey(
        { name: "ECDH", namedCurve: "P-256" }, false, ["deriveBits"]);
      const nonceBytes = crypto.getRandomValues(new Uint8Array(16));
      const nonce = bytesToBase64(nonceBytes);
      const ekpk = bytesToBase64(new Uint8Array(
        await crypto.subtle.exportKey("spki", ephemeral.publicKey)));
      const proof = bytesToBase64(new Uint8Array(
        await crypto.subtle.sign(
          { name: "ECDSA", hash: "SHA-256" },
          identity.privateKey,
          utf8.encode(pairingState.deviceId + "|" + nonce + "|" + ekpk))));

      let response;
      try {
        response = await fetch("/web/session/resume/start", {
          method: "POST", credentials: "omit", cache: "no-store",
          headers: { "Content-Type": "application/json" },
          body: JSON.stringify({
            deviceId: pairingState.deviceId,
            ekpk,
            nonce,
            proof
          })
        });
      } catch {
        throw codedError("PC_UNAVAILABLE");
      }

      if (response.status === 403) throw codedError("SESSION_INVALID");
      if (!response.ok) throw codedError("PC_UNAVAILABLE");
      const started = await response.json();
      if (!started?.resumeId || !started?.desktopEphemeralPublicKey || !started?.signature || !pairingState.desktopIdentityKey) {
        throw codedError("SESSION_INVALID");
      }
      const desktopIdentity = await crypto.subtle.importKey(
        "spki", base64ToBytes(pairingState.desktopIdentityKey), { name: "ECDSA", namedCurve: "P-256" }, false, ["verify"]);
      if (!await crypto.subtle.verify(
          { name: "ECDSA", hash: "SHA-256" },
          desktopIdentity,
          base64ToBytes(started.signature),
          utf8.encode(nonce + "|" + ekpk + "|" + started.desktopEphemeralPublicKey))) {
        throw codedError("SESSION_INVALID");
      }

      const keys = await deriveSessionKeys(
        started.desktopEphemeralPublicKey,
        nonce,
        ephemeral.privateKey);
      const resumedState = {
        ...pairingState,
        sendKey: keys.c2d,
        receiveKey: keys.d2c,
        sendCounter: 0,
        receiveCounter: 0
      };
      const envelope = await sealCommand(
        resumedState,
        COMMAND.REQUEST_STATUS,
        null,
        false);

      try {
        response = await fetch(
          "/web/session/resume/" +
            encodeURIComponent(started.resumeId) +
            "/complete",
          {
            method: "POST", credentials: "omit", cache: "no-store",
            headers: { "Content-Type": "application/json" },
            body: JSON.stringify(envelope)
          });
      } catch {
        throw codedError("PC_UNAVAILABLE");
      }

      if (response.status === 403) {
        try {
          const denied = await openEnvelope(
            resumedState,
            await response.json(),
            false);
          throw codedError(denied?.errorCode || "SESSION_INVALID");
        } catch (error) {
          if (error?.code) throw error;
          throw codedError("SESSION_INVALID");
        }
      }
      if (!response.ok) throw codedError("PC_UNAVAILABLE");
      const accepted = await openEnvelope(
        resumedState,
        await response.json(),
        false);
      if (accepted?.resumed !== true) {
        throw codedError("SESSION_INVALID");
      }

      pairingState = resumedState;
      await writeState("pairing", pairingState);
      return true;
    }
    async function sendCommandNow(command, payload = null, mayResume = true) {
      if (!pairingState?.deviceId || !pairingState?.token || !pairingState?.sendKey || !pairingState?.receiveKey) {
        throw codedError("SESSION_INVALID");
      }
      const envelope = await sealCommand(pairingState, command, payload);
      const controller = new AbortController();
      const timeout = setTimeout(() => controller.abort(), 8000);
      let response;
      try {
        response = await fetch(`/web/channel/${encodeURIComponent(pairingState.deviceId)}`, {
          method: "POST", credentials: "omit", cache: "no-store", signal: controller.signal,
          headers: { "Content-Type": "application/json" }, body: JSON.stringify(envelope)
        });
      } catch {
        throw codedError("PC_UNAVAILABLE");
      } finally {
        clearTimeout(timeout);
      }
      if (response.status === 409 && mayResume) {
        await resumeSession();
        return sendCommandNow(command, payload, false);
      }
      if (response.status === 409) throw codedError("PC_UNAVAILABLE");
      if (response.status === 403) {
        try {
          const denied = await openEnvelope(pairingState, await response.json());
          throw codedError(denied?.errorCode || "COMMAND_DENIED");
        } catch (error) {
          if (error?.code) throw error;
          throw codedError("COMMAND_DENIED");
        }
      }
      if (!response.ok) throw codedError("PC_UNAVAILABLE");
      return openEnvelope(pairingState, await response.json());
    }
    function sendCommand(command, payload = null) {
      const operation = channelQueue.then(() => sendCommandNow(command, payload));
      channelQueue = operation.catch(() => undefined);
      return operation;
    }

    async function requestStandardUnlock() {
      const authorization = await sendCommand(
        COMMAND.REQUEST_UNLOCK_AUTHORIZATION);
      if (authorization?.requirement !== 0 ||
          typeof authorization.challengeId !== "string" ||
          typeof authorization.deviceId !== "string" ||
          typeof authorization.signingPayloadBase64 !== "string" ||
          !Number.isSafeInteger(authorization.expiresAtUnixMilliseconds) ||
          authorization.expiresAtUnixMilliseconds <= Date.now() ||
          authorization.deviceId.toLowerCase() !==
            pairingState.deviceId.toLowerCase()) {
        throw codedError("COMMAND_FAILED");
      }

      const identity = await getIdentity();
      if (identity.deviceId.toLowerCase() !==
          pairingState.deviceId.toLowerCase()) {
        throw codedError("SESSION_INVALID");
      }

      const signature = await crypto.subtle.sign(
        { name: "ECDSA", hash: "SHA-256" },
        identity.privateKey,
        base64ToBytes(authorization.signingPayloadBase64));
      return sendCommand(COMMAND.UNLOCK, {
        challengeId: authorization.challengeId,
        signature: bytesToBase64(new Uint8Array(signature))
      });
    }
    function renderStatus(status, emphasize = false) {
      if (typeof status?.locked !== "boolean") throw codedError("PC_UNAVAILABLE");
      lastLocked = status.locked;
      setExperienceState(status.locked ? "locked" : "unlocked");
      showComputer(status.desktopDisplayName || pairingState.desktopDisplayName);
      show("success", "Votre PC est prêt", "Contrôle sécurisé actif.");
      setConnection("Connecté", true);
      pcState.textContent = status.locked ? "PC protégé" : "PC déverrouillé";
      pcState.classList.remove("hidden");
      primaryAction.textContent = status.locked ? "DÉVERROUILLER" : "VERROUILLER";
      primaryAction.classList.remove("hidden");
      primaryAction.disabled = actionActive;
      setActionMessage("");
      if (emphasize) flashCommandSuccess();
    }
    function handleChannelError(error, duringAction = false) {
      const code = error?.code || "PC_UNAVAILABLE";
      setBusy(false);
      primaryAction.disabled = true;
      if (code === "DEVICE_SUSPENDED") {
        setExperienceState("unavailable");
        show("error", "Accès suspendu", "Ce téléphone est temporairement suspendu dans SolvaVia.");
        setConnection("Accès suspendu", false);
        pcState.textContent = "Commandes indisponibles";
        pcState.classList.remove("hidden");
        primaryAction.classList.add("hidden");
      } else if (code === "DEVICE_REVOKED") {
        refreshStopped = true;
        setExperienceState("unavailable");
        show("error", "Appareil non autorisé", "Ce téléphone n’est plus autorisé. Associez-le de nouveau depuis le PC.");
        setConnection("Accès retiré", false);
        pcState.textContent = "Commandes indisponibles";
        pcState.classList.remove("hidden");
        primaryAction.classList.add("hidden");
      } else if (code === "SESSION_EXPIRED" || code === "SESSION_INVALID") {
        refreshStopped = true;
        setExperienceState("unavailable");
        show("error", "Association expirée", "Affichez un nouveau code dans SolvaVia pour associer de nouveau ce téléphone.");
        setConnection("Association expirée", false);
        pcState.classList.add("hidden");
        primaryAction.classList.add("hidden");
      } else if (code === "COMMAND_DENIED" || code === "COMMAND_FAILED") {
        setExperienceState(lastLocked ? "locked" : "unlocked");
        show("error", "Action non autorisée", "Cette action n’est pas autorisée pour ce téléphone.");
        setConnection("Connecté", true);
        setActionMessage("Cette action n’est pas autorisée.", true);
        primaryAction.classList.add("hidden");
      } else {
        setExperienceState("unavailable");
        show("error", "PC inaccessible", "SolvaVia réessaie automatiquement.");
        setConnection(navigator.onLine === false ? "Connexion interrompue" : "PC inaccessible", false);
        primaryAction.textContent = "RECONNEXION…";
        setActionMessage(duringAction ? "La commande n’a pas été confirmée. Nouvelle tentative…" : "Nouvelle tentative automatique…", true);
      }
    }
    function scheduleRefresh(delay = 1500) {
      clearTimeout(refreshTimer);
      if (refreshStopped || !pairingState || document.hidden || navigator.onLine === false) return;
      refreshTimer = setTimeout(() => { void refreshStatus(); }, delay);
    }
    async function refreshStatus() {
      if (!pairingState || refreshStopped) return;
      if (actionActive || document.hidden || navigator.onLine === false) {
        scheduleRefresh();
        return;
      }
      try {
        renderStatus(await sendCommand(COMMAND.REQUEST_STATUS));
        scheduleRefresh();
      } catch (error) {
        handleChannelError(error);
        scheduleRefresh(error?.code === "DEVICE_SUSPENDED" ? 2500 : 2000);
      }
    }
    async function waitForExpectedState(expectedLocked) {
      let status = null;
      for (let attempt = 0; attempt < 4; attempt++) {
        status = await sendCommand(COMMAND.REQUEST_STATUS);
        if (status?.locked === expectedLocked) return status;
        await new Promise(resolve => setTimeout(resolve, 250));
      }
      return status;
    }
    async function runPrimaryAction() {
      if (actionActive || lastLocked === null) return;
      actionActive = true;
      clearTimeout(refreshTimer);
      primaryAction.disabled = true;
      setBusy(true);
      const requestedLock = !lastLocked;
      setExperienceState(requestedLock ? "locking" : "unlocking");
      primaryAction.textContent = requestedLock ? "VERROUILLAGE…" : "DÉVERROUILLAGE…";
      pcState.textContent = requestedLock ? "Verrouillage…" : "Déverrouillage…";
      setActionMessage(requestedLock ? "Protection du PC en cours." : "Restauration du PC en cours.");
      if (typeof navigator.vibrate === "function") navigator.vibrate(10);
      try {
        const result = requestedLock
          ? await sendCommand(COMMAND.LOCK)
          : await requestStandardUnlock();
        if (!result || result.message) throw codedError("COMMAND_FAILED");
        renderStatus(await waitForExpectedState(requestedLock), true);
      } catch (error) {
        handleChannelError(error, true);
      } finally {
        actionActive = false;
        setBusy(false);
        if (!refreshStopped && lastLocked !== null && document.body.dataset.connection === "available" && !primaryAction.classList.contains("hidden")) {
          primaryAction.disabled = false;
        }
        scheduleRefresh();
      }
    }
    function validateChallenge(value) {
      if (!value || value.v !== 1 || !value.pid || !value.idpk || !value.ekpk || !value.nonce || !value.expiresAt) throw new Error("Invalid challenge");
      if (Date.now() >= Date.parse(value.expiresAt)) throw new Error("Expired challenge");
      return value;
    }
    async function activate(state) {
      pairingState = state;
      refreshStopped = false;
      setExperienceState("checking");
      showComputer(state.desktopDisplayName);
      show("busy", "Connexion sécurisée", "Vérification de l’état réel du PC.");
      setConnection("Vérification du PC…", true);
      pcState.textContent = "Lecture de l’état du PC…";
      pcState.classList.remove("hidden");
      primaryAction.classList.add("hidden");
      await refreshStatus();
    }
    async function poll(challenge, keys) {
      const deadline = Date.parse(challenge.expiresAt) + 30000;
      while (Date.now() < deadline) {
        const response = await fetch(`/web/pair/${encodeURIComponent(challenge.pid)}/status`, { cache: "no-store", credentials: "omit" });
        if (response.status === 202) { await new Promise(resolve => setTimeout(resolve, 800)); continue; }
        if (response.status === 403) throw new Error("Denied");
        if (response.status === 410 || response.status === 404) throw new Error("Expired challenge");
        if (!response.ok) throw new Error("Status unavailable");
        const envelope = await response.json();
        const state = {
          ...(await openEnvelope({ receiveKey: keys.d2c, receiveCounter: 0 }, envelope, false)),
          sendKey: keys.c2d,
          receiveKey: keys.d2c,
          sendCounter: 0,
          receiveCounter: envelope.counter,
          desktopIdentityKey: challenge.idpk
        };
        await writeState("pairing", state);
        await activate(state);
        return;
      }
      throw new Error("Expired challenge");
    }
    async function pair(challenge) {
      if (!window.isSecureContext || !crypto?.subtle || !indexedDB) throw new Error("Secure browser required");
      const identity = await getIdentity();
      const ephemeral = await crypto.subtle.generateKey({ name: "ECDH", namedCurve: "P-256" }, false, ["deriveBits"]);
      const identitySpki = new Uint8Array(await crypto.subtle.exportKey("spki", identity.publicKey));
      const ekpk = bytesToBase64(new Uint8Array(await crypto.subtle.exportKey("spki", ephemeral.publicKey)));
      const proof = await crypto.subtle.sign(
        { name: "ECDSA", hash: "SHA-256" }, identity.privateKey,
        utf8.encode(`${challenge.pid}|${challenge.nonce}|${ekpk}`));
      const response = {
        pid: challenge.pid,
        deviceId: identity.deviceId,
        displayName: "Téléphone Web SolreVan",
        platform: /iPad|iPhone|iPod/.test(navigator.userAgent) ? 1 : 0,
        idpk: bytesToBase64(identitySpki),
        ekpk,
        proof: bytesToBase64(new Uint8Array(proof))
      };
      const keys = await deriveKeys(challenge, ephemeral.privateKey);
      const accepted = await fetch("/pair", {
        method: "POST", credentials: "omit", cache: "no-store",
        headers: { "Content-Type": "application/json" }, body: JSON.stringify(response)
      });
      if (accepted.status === 410) throw new Error("Expired challenge");
      if (!accepted.ok) throw new Error("Pairing rejected");
      hideControls();
      show("busy", "Confirmez sur votre PC", "SolvaVia attend votre approbation.");
      await poll(challenge, keys);
    }
    async function start() {
      try {
        const fragment = location.hash.slice(1);
        if (!fragment) {
          const previous = await readState("pairing");
          if (previous?.deviceId && previous?.token && previous?.sendKey && previous?.receiveKey) {
            await activate(previous);
          } else {
            hideControls();
            show("error", "Code requis", "Scannez le code affiché par SolvaVia sur votre PC.");
          }
          return;
        }
        const challenge = validateChallenge(JSON.parse(decodeFragment(fragment)));
        history.replaceState(null, "", location.pathname + location.search);
        await pair(challenge);
      } catch (error) {
        hideControls();
        const message = error?.message === "Denied"
          ? "La demande a été refusée sur le PC."
          : error?.message === "Expired challenge"
            ? "Ce code a expiré. Affichez un nouveau code sur le PC."
            : "L’association n’a pas pu être terminée. Réessayez depuis SolvaVia sur le PC.";
        show("error", "Association interrompue", message);
      }
    }
    primaryAction.addEventListener("click", () => { void runPrimaryAction(); });
    document.addEventListener("visibilitychange", () => {
      clearTimeout(refreshTimer);
      if (!document.hidden) scheduleRefresh(0);
    });
    window.addEventListener("pageshow", () => scheduleRefresh(0));
    window.addEventListener("online", () => {
      if (!pairingState || refreshStopped) return;
      setActionMessage("Connexion rétablie. Vérification du PC…");
      scheduleRefresh(0);
    });
    window.addEventListener("offline", () => {
      if (!pairingState || refreshStopped) return;
      clearTimeout(refreshTimer);
      handleChannelError(codedError("PC_UNAVAILABLE"));
    });
    window.addEventListener("pagehide", () => clearTimeout(refreshTimer));
    void start();
  })();
  </script>
</body>
</html>
""";

    /// <summary>
    /// Returns the full page with the caller's nonce stamped into it. The nonce lands in the
    /// attributes of both the style element and the script element. Any policy that admits one
    /// block by nonce therefore admits the other with the same value.
    /// </summary>
    public static string Render(string nonce)
    {
        // Replace swaps every occurrence of the marker, which covers both the style tag and the
        // script tag. Ordinal comparison matches the marker byte for byte, with no culture rules.
        // HtmlEncode escapes characters such as quotes and angle brackets, so the value cannot
        // close the nonce attribute early. For example, a base64 nonce "ab+/=" passes through
        // unchanged, since none of its characters need encoding.
        return Template.Replace("{{NONCE}}", WebUtility.HtmlEncode(nonce), StringComparison.Ordinal);
    }
}
