<?xml version="1.0"?>
<!-- Finds a doc's topic id: its xanx/@id, or no id at all where the doc has none. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <topic>
      <xsl:for-each select="xanx/@id">
        <id><xsl:value-of select="."/></id>
      </xsl:for-each>
    </topic>
  </xsl:template>
</xsl:stylesheet>
