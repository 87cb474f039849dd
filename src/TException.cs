/*
 * Defines the error types raised while reading exam sheets, each giving a subfolder name and a
 * text for the user. The base class supplies fallback values, every subclass overrides ToString,
 * and some also override Subdirectory or MensagemUsuario, so a handler holding a TException
 * reference gets the specific values.
 */
using System;

namespace Gartelio.SGP.LeitordeProvas
{
    public class TException : Exception
    {
        /// <summary>
        /// Fallback subfolder name; subclasses that do not override it, such as
        /// TCodigoBarraInvalido, report this value.
        /// </summary>
        public virtual string Subdirectory
        {
            get
            {
                return "Desconhecido";
            }
        }

        /// <summary>
        /// Each user message begins with a space, so it can be appended directly after other text.
        /// </summary>
        public virtual string MensagemUsuario
        {
            get
            {
                return " erro ao processar.";
            }
        }

        /// <summary>
        /// No message is passed to Exception, so Message keeps the framework default and the
        /// specific text is available only through ToString and MensagemUsuario.
        /// </summary>
        public TException()
        {
        }
    }

    public class TCodigoBarraInvalido : TException
    {
        private String FBarCode;

        public TCodigoBarraInvalido(string barCode)
        {
            this.FBarCode = barCode;
        }

        /// <summary>
        /// Replaces the usual type, message and stack trace output with a fixed text plus the
        /// barcode that could not be read.
        /// </summary>
        public override string ToString()
        {
            return "Codigo de barras inválido. Código de barras: " + this.FBarCode;
        }

        public override string MensagemUsuario 
        { 
            get
            {
                return " erro ao processar. Não foi possível ler corretamente o código de barra.";
            }
        }
    }

    public class TCodigoBarraNaoEncontrado : TException
    {
        public override string ToString()
        {
            return "Codigo de barras não encontrado";
        }

        public override string Subdirectory
        {
            get
            {
                return "SemCodigoBarras";
            }
        }

        public override string MensagemUsuario
        {
            get
            {
                return " erro ao processar. Não foi encontrado nenhum código de barra.";
            }
        }
    }

    public class TCodigoBarraPaginaNaoEncontrado : TException
    {
        public override string ToString()
        {
            return "Codigo de barras da página não encontrado";
        }

        public override string Subdirectory
        {
            get
            {
                return "SemCodigoBarraPagina";
            }
        }

        public override string MensagemUsuario
        {
            get
            {
                return " erro ao processar. Não foi encontrado o código de barra da página.";
            }
        }

    }

    public class TImagemEncavalada : TException
    {
        public override string ToString()
        {
            return "Imagem encavalada. Mais de um código de barra página encontrado";
        }

        public override string Subdirectory
        {
            get
            {
                return "ImagemEncavalada";
            }
        }

        public override string MensagemUsuario
        {
            get
            {
                return " erro ao processar. Foi encontrado mais de um código de barra na imagem.";
            }
        }
    }
}
