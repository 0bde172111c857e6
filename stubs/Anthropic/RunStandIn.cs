// Starts the Anthropic API stand-in (AnthropicStandIn, in this folder) by hand, on its own, for a Contours started
// with ANTHROPIC_BASE_URL pointing at it:   dotnet run stubs/Anthropic/RunStandIn.cs -- 8765
// A .NET 10 file-based program, not part of Stubs.dll (Stubs.csproj leaves it out). Enter stops it.
#:property TargetFramework=net10.0-windows
#:property EnableWindowsTargeting=true
#:property DisableTransitiveFrameworkReferences=true
#:property PublishAot=false
#:property MSBuildWarningsAsMessages=MSB3277
#:project ../Stubs.csproj
using System;
using System.Globalization;
using Stubs.AnthropicApi;

AnthropicStandIn server = new AnthropicStandIn();
server.Start(args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 0);
Console.WriteLine("The Anthropic API stand-in is listening: ANTHROPIC_BASE_URL=" + server.BaseUrl + " (Enter stops it)");
Console.ReadLine();
server.Stop();
