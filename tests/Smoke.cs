using Xunit;
public class Smoke { [Fact] public void Runs() { Assert.Equal(ExtensionLibResultCode.Success, (ExtensionLibResultCode)0); } }
