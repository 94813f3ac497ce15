/*
 * Connects to Google Drive through an OAuth installed-application sign-in and keeps one sync
 * container in the Drive appDataFolder space. ConnectAsync uses the stored token if it is still
 * fresh, otherwise refreshes it or runs a browser sign-in, and then saves the result. Every Drive
 * request goes through SendAsync, which calls EnsureTokenAsync first, so callers need not connect
 * explicitly. The token field is shared by all calls, but authorizationGate serializes only the
 * interactive sign-in. UploadAsync uses optimistic concurrency: the caller's expected revision
 * must equal the current remote revision, an existing file is patched under If-Match, and HTTP 412
 * becomes SyncRevisionConflictException.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DORSANOR.Application;

namespace DORSANOR.Sync;
public sealed class GoogleDriveSyncProvider : ISyncProvider
{
 /// <summary>
 /// token caches the current access and refresh token. ConnectAsync and
 /// AuthorizeInstalledApplicationAsync replace it, and DisconnectAsync clears it. Api serves
 /// metadata and downloads, while UploadApi starts upload sessions.
 /// </summary>
 private readonly HttpClient http; private readonly GoogleOAuthConfiguration config; private readonly IGoogleOAuthTokenStore tokens; private readonly SemaphoreSlim authorizationGate = new(1,1); private readonly Action<Uri>? openBrowser; private readonly Action<string>? oauthDiagnostics; private readonly TimeSpan? authorizationTimeout; private GoogleOAuthToken? token; private readonly IAuditLog? audit; private const string Api="https://www.googleapis.com/drive/v3/files"; private const string UploadApi="https://www.googleapis.com/upload/drive/v3/files"; private static readonly TimeSpan DefaultAuthorizationTimeout=TimeSpan.FromMinutes(5);
 public GoogleDriveSyncProvider(HttpClient http,GoogleOAuthConfiguration configuration,IGoogleOAuthTokenStore tokens,Action<Uri>? openBrowser=null,Action<string>? oauthDiagnostics=null,TimeSpan? authorizationTimeout=null,IAuditLog? audit=null){this.http=http;config=configuration;this.tokens=tokens;this.openBrowser=openBrowser;this.oauthDiagnostics=oauthDiagnostics;this.authorizationTimeout=authorizationTimeout;this.audit=audit;}
 public async Task ConnectAsync(CancellationToken ct=default)
 {
  if(string.IsNullOrWhiteSpace(config.ClientId))throw new InvalidOperationException("Google OAuth desktop Client ID is not configured.");
  token=await tokens.LoadAsync(ct);
  // A token expiring within two minutes is treated as expired, so a request started now does not
  // outlive it. The same two-minute margin appears in EnsureTokenAsync and
  // AuthorizeInstalledApplicationAsync.
  if(token is not null && token.ExpiresAt>DateTimeOffset.UtcNow.AddMinutes(2))return;
  if(token is not null && !string.IsNullOrWhiteSpace(token.RefreshToken))
  {
   // If the refresh is rejected, the HttpRequestException from ExchangeAsync propagates; there is
   // no fallback to browser sign-in on this path.
   token=await RefreshAsync(token.RefreshToken,ct);
   await tokens.SaveAsync(token,ct);
   return;
  }
  token=await AuthorizeInstalledApplicationAsync(ct);
  await tokens.SaveAsync(token,ct);
 }
 public async Task DisconnectAsync(CancellationToken ct=default)
 {
  // Falls back to the stored token so a provider that never connected can still revoke.
  var current=token??await tokens.LoadAsync(ct);
  if(current is not null)
  {
   using var revoke=new HttpRequestMessage(HttpMethod.Post,"https://oauth2.googleapis.com/revoke?token="+Uri.EscapeDataString(current.RefreshToken));
   // Only network errors are swallowed and the response status is not checked, so the token is
   // cleared locally even when revocation fails. Cancellation still propagates before the clear.
   try{using var _=await http.SendAsync(revoke,ct);}catch(HttpRequestException){}
  }
  token=null;
  await tokens.ClearAsync(ct);
 }
 public async Task<RemoteSyncFile?> GetAsync(CancellationToken ct=default)
 {
  await EnsureTokenAsync(ct);
  var query=Uri.EscapeDataString("name='SelviRiaFirmwareVault.lfvsync' and trashed=false");
  // pageSize=2 is enough to detect a duplicate container without listing every match.
  using var response=await SendAsync(new(HttpMethod.Get,Api+"?spaces=appDataFolder&q="+query+"&fields=files(id,name,size,modifiedTime,version)&pageSize=2"),ct,HttpCompletionOption.ResponseContentRead);
  using var json=JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct));
  var files=json.RootElement.GetProperty("files").EnumerateArray().ToArray();
  if(files.Length>1)throw new InvalidOperationException("More than one DORSANOR sync container exists in appDataFolder.");
  if(files.Length==0)return null;
  var id=files[0].GetProperty("id").GetString()!;
  // A second request is needed because the ETag comes from the per-file response header, which the
  // list call does not provide.
  return await GetMetadataAsync(id,ct);
 }
 public async Task DownloadAsync(RemoteSyncFile remote,Stream destination,CancellationToken ct=default)
 {
  // ResponseHeadersRead streams the body straight into destination instead of buffering the whole
  // file first.
  using var response=await SendAsync(new(HttpMethod.Get,$"{Api}/{Uri.EscapeDataString(remote.FileId)}?alt=media"),ct,HttpCompletionOption.ResponseHeadersRead);
  await using var source=await response.Content.ReadAsStreamAsync(ct);
  await source.CopyToAsync(destination,ct);
 }
 public async Task<SyncUploadResult> UploadAsync(Stream encryptedPackage,string expectedRevision,CancellationToken ct=default)
 {
  var current=await GetAsync(ct);
  // When no remote file exists, current?.Revision is null, so only a null expected revision
  // passes. Otherwise the value must equal what GetAsync reports, either an ETag or "version:N".
  if(current?.Revision!=expectedRevision)throw new SyncRevisionConflictException();
  // An existing file without an ETag cannot be guarded with If-Match, so the upload is refused
  // rather than overwriting blindly.
  if(current!=null&&string.IsNullOrWhiteSpace(current.ConcurrencyToken))throw new SyncRevisionConflictException();
  // parents is set to appDataFolder only when creating. A patch keeps the existing location.
  var metadata=JsonSerializer.Serialize(new{name=SyncConstants.RemoteFileName,parents=current==null?new[]{"appDataFolder"}:null});
  // Resumable upload has two steps. This request sends the metadata and returns a session URL in
  // Location, and the PUT below sends the bytes.
  using var begin=new HttpRequestMessage(current==null?HttpMethod.Post:HttpMethod.Patch,current==null?UploadApi+"?uploadType=resumable&fields=id,version":UploadApi+"/"+Uri.EscapeDataString(current.FileId)+"?uploadType=resumable&fields=id,version"){Content=new StringContent(metadata,Encoding.UTF8,"application/json")};
  begin.Headers.Add("X-Upload-Content-Type","application/octet-stream");
  // If the file changed since GetAsync, Drive answers 412, which SendAsync turns into a revision
  // conflict.
  if(current!=null)begin.Headers.TryAddWithoutValidation("If-Match",current.ConcurrencyToken);
  // The length is declared only when the stream can report it.
  if(encryptedPackage.CanSeek)begin.Headers.Add("X-Upload-Content-Length",encryptedPackage.Length.ToString(CultureInfo.InvariantCulture));
  using var started=await SendAsync(begin,ct,HttpCompletionOption.ResponseContentRead);
  var location=started.Headers.Location??throw new HttpRequestException("Google Drive did not return a resumable upload URL.");
  // Left undisposed: disposing it would close the caller's stream, which SyncCoordinator rewinds
  // and reads again for the baseline.
  var upload=new HttpRequestMessage(HttpMethod.Put,location){Content=new StreamContent(encryptedPackage)};
  upload.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
  // The session URL is also sent through SendAsync, so it carries the Bearer header and gets the
  // same 412 handling.
  using var response=await SendAsync(upload,ct,HttpCompletionOption.ResponseHeadersRead);
  using var json=JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct));
  var id=json.RootElement.GetProperty("id").GetString()!;
  // Drive returns only the logical file version in the upload response. The ETag is fetched from metadata.
  var uploadedVersion=long.Parse(json.RootElement.GetProperty("version").ToString(),CultureInfo.InvariantCulture);
  var metadataAfter=await GetMetadataAsync(id,ct);
  // A version mismatch means another write landed between the upload and this read. The returned
  // revision comes from metadata so it matches what a later GetAsync reports.
  if(metadataAfter.ServerVersion!=uploadedVersion)throw new SyncRevisionConflictException();
  return new SyncUploadResult(id,metadataAfter.Revision);
 }
 /// <summary>
 /// The caller owns and must dispose the returned response. 412 is mapped before
 /// EnsureSuccessStatusCode, so every other non-success status becomes HttpRequestException.
 /// </summary>
 private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct,HttpCompletionOption completion=HttpCompletionOption.ResponseContentRead)
 {
  await EnsureTokenAsync(ct);
  request.Headers.Authorization=new("Bearer",token!.AccessToken);
  var response=await http.SendAsync(request,completion,ct);
  if(response.StatusCode==HttpStatusCode.PreconditionFailed){response.Dispose();throw new SyncRevisionConflictException();}
  response.EnsureSuccessStatusCode();
  return response;
 }
 private async Task<RemoteSyncFile> GetMetadataAsync(string id,CancellationToken ct)
 {
  using var response=await SendAsync(new(HttpMethod.Get,$"{Api}/{Uri.EscapeDataString(id)}?fields=id,name,size,modifiedTime,version"),ct,HttpCompletionOption.ResponseContentRead);
  using var json=JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct));
  var root=json.RootElement;
  // The response ETag is preferred as the concurrency token; the Drive
  // "version" field is only used as a fallback revision.
  var version=long.Parse(root.GetProperty("version").ToString(),CultureInfo.InvariantCulture);
  var etag=response.Headers.ETag?.Tag;
  // Example: with no ETag header and version 17, revision is "version:17" and the concurrency
  // token is null, which UploadAsync then rejects.
  var revision=etag??"version:"+version.ToString(CultureInfo.InvariantCulture);
  // size is read as a JSON string and parsed. When it is absent, the size is 0.
  return new(id,revision,root.TryGetProperty("size",out var size)?long.Parse(size.GetString()!):0,root.GetProperty("modifiedTime").GetDateTimeOffset(),etag,version);
 }
 private async Task EnsureTokenAsync(CancellationToken ct)
 {
  // Uses the same freshness test as ConnectAsync, so a stale or missing token triggers load,
  // refresh or sign-in.
  if(token is null||token.ExpiresAt<=DateTimeOffset.UtcNow.AddMinutes(2))await ConnectAsync(ct);
 }
 private async Task<GoogleOAuthToken> AuthorizeInstalledApplicationAsync(CancellationToken ct)
 {
  // Only one browser sign-in runs at a time, and cancellation while waiting leaves the gate
  // untouched.
  await authorizationGate.WaitAsync(ct);
  try
  {
  // A caller that waited here takes the token of the sign-in that ran before it.
  if(token is not null&&token.ExpiresAt>DateTimeOffset.UtcNow.AddMinutes(2))return token;
  // 64 random bytes encode to an 86-character verifier, and its SHA-256 challenge to 43
  // characters. The state value is 24 bytes, or 32 characters.
  var verifier=Base64Url(RandomNumberGenerator.GetBytes(64));
  var challenge=Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
  var state=Base64Url(RandomNumberGenerator.GetBytes(24));
  // Port 0 lets the OS pick a free loopback port, and a backlog of 1 suits the single expected
  // callback.
  using var listener=new TcpListener(IPAddress.Loopback,0);
  Diagnostic("OAuth loopback bind start on 127.0.0.1.","BindStart");
  listener.Start(1);
  var port=((IPEndPoint)listener.LocalEndpoint).Port;
  var redirect=new Uri($"http://127.0.0.1:{port}/");
  Diagnostic($"OAuth loopback bound to 127.0.0.1:{port}.","Bound");
  // access_type=offline with prompt=consent asks Google to issue a refresh token, which
  // ConnectAsync later uses.
  var url=new Uri("https://accounts.google.com/o/oauth2/v2/auth?"+Form(new Dictionary<string,string>{["client_id"]=config.ClientId,["redirect_uri"]=redirect.AbsoluteUri,["response_type"]="code",["scope"]=SyncConstants.GoogleDriveScope,["code_challenge"]=challenge,["code_challenge_method"]="S256",["state"]=state,["access_type"]="offline",["prompt"]="consent"}));
  var closeReason="failure";
  string code;
  try
  {
   Diagnostic("OAuth system browser launch started.","BrowserLaunch");
   (openBrowser??(u=>Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true})))(url);
   code=await ReceiveOAuthCallbackAsync(listener,redirect,state,ct);
   closeReason="success";
  }
  catch(OperationCanceledException) when(!ct.IsCancellationRequested)
  {
   closeReason="timeout";
   throw new TimeoutException("Google authorization timed out. Try connecting again.");
  }
  catch(OperationCanceledException)
  {
   closeReason="cancel";
   throw;
  }
  finally
  {
   listener.Stop();
   // The outcome name is built from closeReason; for example, "timeout" becomes "ClosedTimeout".
   // Any other exception leaves "failure", giving "ClosedFailure". The listener stops before the
   // token exchange begins.
   Diagnostic("OAuth loopback listener closed: "+closeReason+".",$"Closed{char.ToUpperInvariant(closeReason[0])}{closeReason[1..]}");
  }
  try
  {
   // Also assigns the token field. Saving it is left to ConnectAsync.
   var tokenResult=token=await ExchangeAsync(new Dictionary<string,string>{["client_id"]=config.ClientId,["code"]=code,["code_verifier"]=verifier,["redirect_uri"]=redirect.AbsoluteUri,["grant_type"]="authorization_code"},ct);
   Diagnostic("OAuth token exchange succeeded.","TokenExchangeSuccess");
   return tokenResult;
  }
  catch
  {
   Diagnostic("OAuth token exchange failed.","TokenExchangeFailure");
   throw;
  }
  }
  finally
  {
   authorizationGate.Release();
  }
 }
 private async Task<string> ReceiveOAuthCallbackAsync(TcpListener listener,Uri redirect,string expectedState,CancellationToken ct)
 {
  // Linking to ct keeps caller cancellation working while the timeout bounds the wait for the
  // browser and the reads below.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
  timeout.CancelAfter(authorizationTimeout ?? DefaultAuthorizationTimeout);
  // Only the first accepted connection is handled. Any failure with it ends the sign-in instead of
  // waiting for another request.
  using var client=await listener.AcceptTcpClientAsync(timeout.Token);
  Diagnostic("OAuth callback connection accepted.","CallbackAccepted");
  await using var stream=client.GetStream();
  using var reader=new StreamReader(stream,Encoding.ASCII,false,bufferSize:1024,leaveOpen:true);
  string? requestLine=null;
  var responseWritten=false;
  try
  {
   requestLine=await reader.ReadLineAsync(timeout.Token);
   // The first line must be at most 8192 characters, and a closed connection counts as invalid.
   if(requestLine is null||requestLine.Length>8192)throw new InvalidOperationException("OAuth callback request was invalid.");
   var requestParts=requestLine.Split(' ',3,StringSplitOptions.RemoveEmptyEntries);
   // The request must be "GET /path HTTP/x". A "//" target is rejected because it would resolve as
   // a scheme-relative reference to another host.
   if(requestParts.Length!=3 || requestParts[0]!="GET" || !requestParts[1].StartsWith('/') || requestParts[1].StartsWith("//",StringComparison.Ordinal))throw new InvalidOperationException("OAuth callback request was invalid.");
   var totalHeaderLength=requestLine.Length;
   // Headers are read and discarded up to the blank line, bounded to 100 lines and 16384
   // characters in total, counted with the request line.
   for(var count=0;count<100;count++)
   {
    var header=await reader.ReadLineAsync(timeout.Token);
    if(header is null)throw new InvalidOperationException("OAuth callback request ended unexpectedly.");
    totalHeaderLength+=header.Length;
    if(totalHeaderLength>16384)throw new InvalidOperationException("OAuth callback headers were too large.");
    if(header.Length==0)break;
    // Reaching the 100th header line without a blank line aborts the read.
    if(count==99)throw new InvalidOperationException("OAuth callback contained too many headers.");
   }
   var callback=new Uri(redirect,requestParts[1]);
   if(callback.AbsolutePath!="/" || callback.Host!=redirect.Host || callback.Port!=redirect.Port)throw new InvalidOperationException("OAuth callback path was invalid.");
   var query=ParseQuery(callback.Query);
   query.TryGetValue("state",out var returnedState);
   // A missing state compares as empty, so it fails the check.
   var stateValid=FixedTimeTextEquals(expectedState,returnedState);
   Diagnostic("OAuth callback state valid: "+(stateValid?"YES":"NO")+".",stateValid?"StateValid":"StateInvalid");
   if(!stateValid)
   {
    await WriteBrowserResponseAsync(stream,false);
    responseWritten=true;
    throw new InvalidOperationException("Google authorization returned an invalid state. Try connecting again.");
   }
   if(query.TryGetValue("error",out var error))
   {
    Diagnostic("OAuth callback returned an authorization error.","CallbackError");
    await WriteBrowserResponseAsync(stream,false);
    responseWritten=true;
    throw new InvalidOperationException("Google authorization was denied or failed ("+SafeOAuthError(error)+").");
   }
   if(!query.TryGetValue("code",out var code)||string.IsNullOrWhiteSpace(code))
   {
    Diagnostic("OAuth authorization code received: NO.","CodeMissing");
    await WriteBrowserResponseAsync(stream,false);
    responseWritten=true;
    throw new InvalidOperationException("Google authorization did not return an authorization code.");
   }
   Diagnostic("OAuth authorization code received: YES.","CodeReceived");
   await WriteBrowserResponseAsync(stream,true);
   responseWritten=true;
   return code;
  }
  catch
  {
   if(!responseWritten)
   {
    try{await WriteBrowserResponseAsync(stream,false);}catch(IOException){}
   }
   throw;
  }
 }
 private static async Task WriteBrowserResponseAsync(Stream stream,bool succeeded)
 {
  var title=succeeded?"Authorization completed":"Authorization failed";
  var message=succeeded?"SelviRia Firmware Vault authorization completed. You can close this browser tab and return to DORSANOR.":"SelviRia Firmware Vault authorization failed. You can close this browser tab and return to DORSANOR.";
  var body="<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>"+title+"</title></head><body><main><h1>"+title+"</h1><p>"+message+"</p></main></body></html>";
  var bodyBytes=Encoding.UTF8.GetBytes(body);
  // Content-Length counts UTF-8 bytes, not characters. Connection: close matches the
  // single-request handling.
  var headers=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: "+bodyBytes.Length.ToString()+"\r\n\r\n");
  await stream.WriteAsync(headers);
  await stream.WriteAsync(bodyBytes);
  await stream.FlushAsync();
 }
 private static Dictionary<string,string> ParseQuery(string value)
 {
  var values=new Dictionary<string,string>(StringComparer.Ordinal);
  foreach(var pair in value.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries))
  {
   var part=pair.Split('=',2);
   var key=WebUtility.UrlDecode(part[0]);
   // A parameter without "=" maps to an empty value, and WebUtility.UrlDecode also turns '+' into
   // a space.
   var item=WebUtility.UrlDecode(part.Length>1?part[1]:"");
   // Duplicates are rejected, so "state=a&state=b" cannot choose which value gets checked.
   if(!values.TryAdd(key,item))throw new InvalidOperationException("OAuth callback contained duplicate query parameters.");
  }
  return values;
 }
 private static bool FixedTimeTextEquals(string expected,string? actual)
 {
  var left=Encoding.UTF8.GetBytes(expected);
  var right=Encoding.UTF8.GetBytes(actual??"");
  // The length test comes first because FixedTimeEquals needs equal-length spans to return true.
  return left.Length==right.Length && CryptographicOperations.FixedTimeEquals(left,right);
 }
 private static string SafeOAuthError(string value)
 {
  // Keeps at most the first 64 characters, limited to letters, digits, '-', '.' and '_'. For
  // example, "access_denied" passes unchanged, while "<x>" becomes "x".
  var safe=new string(value.Take(64).Where(x=>char.IsAsciiLetterOrDigit(x)||x=='-'||x=='.'||x=='_').ToArray());
  return safe.Length==0?"unknown_error":safe;
 }
 private void Diagnostic(string message,string outcome)
 {
  oauthDiagnostics?.Invoke(message);
  Trace.WriteLine("[DORSANOR OAuth] "+message);
  // The audit log receives only the outcome code, not the message text.
  audit?.Write("GoogleOAuthLoopback",outcome,null);
 }
 /// <summary>
 /// The current refresh token is passed along so it is kept when the refresh response omits a new
 /// one.
 /// </summary>
 private Task<GoogleOAuthToken> RefreshAsync(string refreshToken,CancellationToken ct)=>ExchangeAsync(new Dictionary<string,string>{["client_id"]=config.ClientId,["refresh_token"]=refreshToken,["grant_type"]="refresh_token"},ct,refreshToken);
 private async Task<GoogleOAuthToken> ExchangeAsync(Dictionary<string,string> form,CancellationToken ct,string existingRefresh="")
 {
  using var response=await http.PostAsync("https://oauth2.googleapis.com/token",new FormUrlEncodedContent(form),ct);
  response.EnsureSuccessStatusCode();
  using var json=JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct));
  var root=json.RootElement;
  var access=root.GetProperty("access_token").GetString()!;
  var refresh=root.TryGetProperty("refresh_token",out var refreshElement)?refreshElement.GetString()!:existingRefresh;
  var now=DateTimeOffset.UtcNow;
  // Expiry is measured from the local clock when the response arrives, which is the clock the
  // two-minute checks compare against.
  return new(access,refresh,now.AddSeconds(root.GetProperty("expires_in").GetInt32()));
 }
 /// <summary>
 /// Used for the authorization URL query. The token endpoint uses FormUrlEncodedContent instead.
 /// </summary>
 private static string Form(IEnumerable<KeyValuePair<string,string>> values)=>string.Join('&',values.Select(x=>Uri.EscapeDataString(x.Key)+"="+Uri.EscapeDataString(x.Value)));
 /// <summary>
 /// Standard base64 made URL-safe: padding is trimmed, '+' becomes '-', and '/' becomes '_'.
 /// </summary>
 private static string Base64Url(byte[] value)=>Convert.ToBase64String(value).TrimEnd('=').Replace('+','-').Replace('/','_');
}
