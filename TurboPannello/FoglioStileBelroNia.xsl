<?xml version="1.0" encoding="UTF-8"?>
<!-- Foglio di stile di serie di TurboPannello: la fattura elettronica in una pagina HTML semplice. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="UTF-8" indent="yes"/>

  <xsl:template match="/">
    <html>
      <head>
        <title>Fattura elettronica</title>
        <style>
          body { font-family: Segoe UI, Arial, sans-serif; font-size: 12px; color: #222; margin: 16px; }
          h2 { font-size: 15px; color: #005a9e; margin: 14px 0 6px 0; }
          table { border-collapse: collapse; width: 100%; margin-bottom: 8px; }
          th, td { border: 1px solid #bbb; padding: 3px 6px; text-align: left; }
          th { background: #eef2f7; }
          td.n { text-align: right; }
          .soggetti td { width: 50%; vertical-align: top; }
          .totale { font-size: 14px; font-weight: bold; text-align: right; }
          .fattura { margin-bottom: 24px; }
        </style>
      </head>
      <body>
        <img src="file:///C:/Coge07/logofatturax.png" alt="" style="max-height:80px"/>
        <xsl:for-each select="//*[local-name()='FatturaElettronicaBody']">
          <div class="fattura">
            <table class="soggetti">
              <tr><th>Cedente / prestatore</th><th>Cessionario / committente</th></tr>
              <tr>
                <td><xsl:apply-templates select="//*[local-name()='CedentePrestatore']/*[local-name()='DatiAnagrafici']"/></td>
                <td><xsl:apply-templates select="//*[local-name()='CessionarioCommittente']/*[local-name()='DatiAnagrafici']"/></td>
              </tr>
            </table>
            <xsl:for-each select="*[local-name()='DatiGenerali']/*[local-name()='DatiGeneraliDocumento']">
              <h2>
                Documento <xsl:value-of select="*[local-name()='TipoDocumento']"/>
                n. <xsl:value-of select="*[local-name()='Numero']"/>
                del <xsl:value-of select="*[local-name()='Data']"/>
              </h2>
            </xsl:for-each>
            <table>
              <tr><th>Descrizione</th><th>Quantita'</th><th>Prezzo unitario</th><th>Totale</th><th>IVA %</th></tr>
              <xsl:for-each select="*[local-name()='DatiBeniServizi']/*[local-name()='DettaglioLinee']">
                <tr>
                  <td><xsl:value-of select="*[local-name()='Descrizione']"/></td>
                  <td class="n"><xsl:value-of select="*[local-name()='Quantita']"/></td>
                  <td class="n"><xsl:value-of select="*[local-name()='PrezzoUnitario']"/></td>
                  <td class="n"><xsl:value-of select="*[local-name()='PrezzoTotale']"/></td>
                  <td class="n"><xsl:value-of select="*[local-name()='AliquotaIVA']"/></td>
                </tr>
              </xsl:for-each>
            </table>
            <table>
              <tr><th>Riepilogo IVA %</th><th>Imponibile</th><th>Imposta</th></tr>
              <xsl:for-each select="*[local-name()='DatiBeniServizi']/*[local-name()='DatiRiepilogo']">
                <tr>
                  <td class="n"><xsl:value-of select="*[local-name()='AliquotaIVA']"/></td>
                  <td class="n"><xsl:value-of select="*[local-name()='ImponibileImporto']"/></td>
                  <td class="n"><xsl:value-of select="*[local-name()='Imposta']"/></td>
                </tr>
              </xsl:for-each>
            </table>
            <p class="totale">
              Totale documento: <xsl:value-of select="*[local-name()='DatiGenerali']/*[local-name()='DatiGeneraliDocumento']/*[local-name()='ImportoTotaleDocumento']"/>
            </p>
          </div>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="*[local-name()='DatiAnagrafici']">
    <b>
      <xsl:value-of select="*[local-name()='Anagrafica']/*[local-name()='Denominazione']"/>
      <xsl:value-of select="*[local-name()='Anagrafica']/*[local-name()='Nome']"/>
      <xsl:text> </xsl:text>
      <xsl:value-of select="*[local-name()='Anagrafica']/*[local-name()='Cognome']"/>
    </b>
    <br/>Partita IVA: <xsl:value-of select="*[local-name()='IdFiscaleIVA']/*[local-name()='IdPaese']"/><xsl:value-of select="*[local-name()='IdFiscaleIVA']/*[local-name()='IdCodice']"/>
    <xsl:if test="*[local-name()='CodiceFiscale']">
      <br/>Codice fiscale: <xsl:value-of select="*[local-name()='CodiceFiscale']"/>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
