<?xml version="1.0" encoding="UTF-8"?>
<!-- The PDF's table of contents: wkhtmltopdf hands in its outline, this turns it into a page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:outline="http://wkhtmltopdf.org/outline" exclude-result-prefixes="outline">
  <xsl:output method="html" encoding="UTF-8"/>

  <xsl:template match="outline:outline">
    <html>
      <body>
        <xsl:for-each select="outline:item">
          <h1><xsl:value-of select="@title"/></h1>
          <ul><xsl:apply-templates select="outline:item"/></ul>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="outline:item">
    <li>
      <a href="{@link}"><xsl:value-of select="@title"/></a>
      <xsl:text> </xsl:text>
      <xsl:value-of select="@page"/>
      <xsl:if test="outline:item">
        <ul><xsl:apply-templates select="outline:item"/></ul>
      </xsl:if>
    </li>
  </xsl:template>
</xsl:stylesheet>
