namespace Gartelio.SGP.LeitordeProvas
{
    /// <summary>
    /// Tipo de aviso
    /// </summary>
    public enum TMessageAlertType { ImagensParaProcessar, ImagensParaEnviar };
}
