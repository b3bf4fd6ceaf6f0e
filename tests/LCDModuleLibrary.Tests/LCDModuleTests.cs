namespace LCDModuleLibrary.Tests
{
    using Xunit;

    public class LCDModuleTests
    {
        [Fact]
        public void WriteStringReachesTheLcdAfterTry()
        {
            LCDModule lcdModule = Lcd.Create(LCDModule.Lines.TwoLines);
            lcdModule.Open();
            try
            {
                Lcd.ClearTrace();
                lcdModule.WriteString(LCDModule.Rows.Row01, 2, "Hi");
                Assert.Equal("I82 D48 D69", Lcd.Taken());
            }
            finally
            {
                lcdModule.Close();
            }
        }
    }
}
